/*
 * Registers three page blocks, a unit options source and a public GET route with the plugin
 * builder, and holds the shared markup pieces the blocks are built from. Head emits the style
 * sheet and opens the section frame, Picker emits the range date picker, and BusyAsync answers the
 * picker with one unit's occupied days plus its deviating minimum stays and blocked arrival days.
 * Script drives the request form: 250 ms after the last input it queries the form's price URL,
 * redraws the bill and enables submit only when the answer says ok. CalendarScript shows the
 * months two at a time (one on narrow screens) and turns two clicks on free days into a range. It
 * then hands that range to the form through a 'bk-dates' document event. Both scripts mark handled
 * elements with data-bk, so markup that includes them more than once still wires each element only
 * once. The three renderers build the request form, the month calendar of one unit and the cards of
 * all units from these pieces.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Booking;

/// <summary>
/// Editor blocks plus the request form helpers and the JSON endpoint for occupied days.
/// </summary>
public static partial class BookingBlocks
{
    /// <summary>
    /// Block keys passed to b.Block in Configure, one per block renderer.
    /// </summary>
    public const string RequestBlock = "booking_request";
    public const string CalendarBlock = "booking_calendar";
    public const string UnitsBlock = "booking_units";

    /// <summary>JSON endpoint: occupied days for the picker.</summary>
    public const string BusyPath = "/buchung/belegung";

    /// <summary>Stylesheet and script of the shared date picker.</summary>
    private const string PickerAssets =
        "<link rel=\"stylesheet\" href=\"/css/mat-datepicker.css?v=busy2\">" +
        "<script src=\"/js/mat-datepicker.js?v=busy2\" defer></script>";

    // ---- rendering & serving ----------------------------------------------------------------

    private const string Script = @"(function(){var f=document.getElementById('anfrage');if(!f||f.dataset.bk)return;f.dataset.bk='1';
var box=f.querySelector('.bk-price'),map={};try{map=JSON.parse(f.parentNode.querySelector('.bk-units-json').textContent)}catch(e){}
function unit(){return f.elements.einheit.value}
function fees(){var m=map[unit()]||[0,0];f.querySelectorAll('[data-fee]').forEach(function(c){var l=c.closest('label');var ok=l.dataset.house==m[0]&&(l.dataset.unit=='0'||l.dataset.unit==m[1]);l.hidden=!ok;if(!ok)c.checked=false;});}
function el(t,c,x){var e=document.createElement(t);if(c)e.className=c;if(x!=null)e.textContent=x;return e}
var timer;function price(){clearTimeout(timer);timer=setTimeout(run,250)}
var pk=f.querySelector('.mat-dp');
function dates(){var z=f.elements.zeitraum&&f.elements.zeitraum.value.split('..');if(z&&z.length==2)return z;return[f.elements.anreise?f.elements.anreise.value:'',f.elements.abreise?f.elements.abreise.value:'']}
function busy(){if(pk)pk.setAttribute('data-dp-busy-url',f.dataset.busy+'?einheit='+encodeURIComponent(unit()))}
function run(){var z=dates(),a=z[0],d=z[1];box.textContent='';f.querySelector('button[type=submit]').disabled=true;if(!a||!d)return;
var ex=[].map.call(f.querySelectorAll('[data-fee]:checked'),function(c){return c.dataset.fee}).join(',');
var q='?einheit='+encodeURIComponent(unit())+'&anreise='+a+'&abreise='+d+'&erwachsene='+(f.elements.erwachsene.value||1)+'&kinder='+(f.elements.kinder.value||0)+'&extras='+ex;
fetch(f.dataset.price+q,{headers:{Accept:'application/json'}}).then(function(r){return r.json()}).then(function(j){box.textContent='';
if(j.error){box.appendChild(el('p','bk-no',j.error));return}
if(!j.available)box.appendChild(el('p','bk-no',f.dataset.tTaken));
(j.problems||[]).forEach(function(p){box.appendChild(el('p','bk-no',p))});
var t=el('table','bk-bill'),b=el('tbody');(j.lines||[]).forEach(function(l){var r=el('tr'),c=el('td',null,l.text);if(l.detail)c.appendChild(el('small',null,l.detail));r.appendChild(c);r.appendChild(el('td',null,l.amountText));b.appendChild(r)});
t.appendChild(b);var ft=el('tfoot'),fr=el('tr');fr.appendChild(el('td',null,f.dataset.tTotal+' ('+j.nights+' '+(j.nights==1?f.dataset.tNight:f.dataset.tNights)+')'));fr.appendChild(el('td','bk-total',j.totalText));ft.appendChild(fr);t.appendChild(ft);
if((j.lines||[]).length)box.appendChild(t);f.querySelector('button[type=submit]').disabled=!j.ok;}).catch(function(){})}
f.addEventListener('input',price);f.addEventListener('change',function(e){if(e.target.name=='einheit'){fees();busy()}price()});
document.addEventListener('bk-dates',function(e){if(e.detail.unit&&f.elements.einheit.tagName=='SELECT'){f.elements.einheit.value=e.detail.unit;busy()}
if(pk&&window.MatDatepicker)MatDatepicker.setValue(pk,e.detail.from+'..'+e.detail.to);else if(f.elements.zeitraum)f.elements.zeitraum.value=e.detail.from+'..'+e.detail.to;fees();price();});
fees();price();})();";

    // One small script per calendar block: click a day = range, the form below gets both dates.
    private const string CalendarScript =
        @"(function(){document.querySelectorAll('.bk-cal:not([data-bk])').forEach(function(cal){cal.dataset.bk='1';var from=null;
var ms=[].slice.call(cal.querySelectorAll('.bk-month')),nav=cal.parentNode.querySelector('.bk-cal-nav'),at=0,mq=window.matchMedia('(max-width:640px)');
function per(){return mq.matches?1:2}
function show(){var n=per();at=Math.max(0,Math.min(at,ms.length-n));ms.forEach(function(x,i){x.hidden=i<at||i>=at+n});
if(nav){nav.hidden=ms.length<=n;nav.querySelector('.bk-cal-prev').disabled=at==0;nav.querySelector('.bk-cal-next').disabled=at>=ms.length-n}}
if(nav){nav.querySelector('.bk-cal-prev').onclick=function(){at-=per();show()};nav.querySelector('.bk-cal-next').onclick=function(){at+=per();show()}}
cal.classList.add('bk-cal-paged');show();if(mq.addEventListener)mq.addEventListener('change',show);
function clear(){cal.querySelectorAll('.bk-sel').forEach(function(c){c.classList.remove('bk-sel')})}
function start(td){clear();from=td.dataset.day;td.classList.add('bk-sel')}
cal.addEventListener('click',function(e){var td=e.target.closest('td[data-day]');if(!td)return;var day=td.dataset.day,taken=td.classList.contains('bk-taken');
if(!from||day<=from){if(taken){from=null;clear();return}start(td);return}
var blocked=[].some.call(cal.querySelectorAll('td.bk-taken[data-day]'),function(c){return c.dataset.day>=from&&c.dataset.day<day});
if(blocked){if(taken){from=null;clear()}else start(td);return}
td.classList.add('bk-sel');document.dispatchEvent(new CustomEvent('bk-dates',{detail:{unit:cal.dataset.unit,from:from,to:day}}));from=null;
var form=document.getElementById('anfrage');if(form)form.scrollIntoView({behavior:'smooth',block:'start'});});});})();";

    /// <summary>
    /// Wires everything at startup; blocks and fields refer to the options source only by the name
    /// "units", so that string must match the OptionsSource registration.
    /// </summary>
    public static void Configure(IPluginBuilder b)
    {
        // Only GET is allowed here; Picker builds each picker's busy URL from the same BusyPath
        // constant, so the route and the markup stay in step.
        b.Route(BusyPath, BusyAsync, new PublicRouteOptions { Methods = PluginMethod.Get });

        // Unit picker for page builders.
        b.OptionsSource("units", async (c, ct) =>
            (await new BookingStore(c.Data).UnitsAsync(ct)).Where(u => u.Active)
                .Select(u => new FieldOption(u.Slug, u.Name)).ToList());

        // Request block: heading, intro and an optional unit select filled from the "units"
        // source, which lists only active units by slug and name; RequestBlockAsync renders it.
        b.Block(new(RequestBlock, "booking.block.request", "booking.block.requestDesc")
        {
            Category = "content",
            IconSvg = @"<rect x=""3"" y=""4"" width=""18"" height=""17"" rx=""2""/><path d=""M3 9h18""/><path d=""M8 2v4""/><path d=""M16 2v4""/><path d=""M9 15l2 2 4-4""/>",
            Fields = new FieldSpec[] {
                new("heading", "booking.block.heading", FieldKind.Text),
                new("intro", "booking.block.intro", FieldKind.Html),
                new("unit", "booking.block.unit", FieldKind.Select) { OptionsSource = "units", Help = "booking.block.unitHelp" },
            },
        }, RequestBlockAsync);

        // Calendar block; the months select allows only 2, 3, 6 or 12 and defaults to 12, and
        // CalendarScript pages through whatever months the renderer emits.
        b.Block(new(CalendarBlock, "booking.block.calendar", "booking.block.calendarDesc")
        {
            Category = "content",
            IconSvg = @"<rect x=""3"" y=""4"" width=""18"" height=""17"" rx=""2""/><path d=""M3 9h18""/><path d=""M8 13h2""/><path d=""M14 13h2""/><path d=""M8 17h2""/>",
            Fields = new FieldSpec[] {
                new("heading", "booking.block.heading", FieldKind.Text),
                new("unit", "booking.block.unit", FieldKind.Select) { OptionsSource = "units" },
                new("months", "booking.block.months", FieldKind.Select)
                    { Default = "12", Help = "booking.block.monthsHelp",
                      Options = new FieldOption[] {
                          new("2", "2"), new("3", "3"), new("6", "6"), new("12", "12") } },
            },
        }, CalendarBlockAsync);

        // Units as individual bookable accommodations: one card per unit.
        b.Block(new(UnitsBlock, "booking.block.units", "booking.block.unitsDesc")
        {
            Category = "content",
            IconSvg = @"<path d=""M3 21h18""/><path d=""M5 21V8l7-5 7 5v13""/><path d=""M9 21v-6h6v6""/>",
            Fields = new FieldSpec[] {
                new("heading", "booking.block.heading", FieldKind.Text),
                new("intro", "booking.block.intro", FieldKind.Html),
                new("link", "booking.block.link", FieldKind.Text) { Default = "#anfrage", Help = "booking.block.linkHelp" },
                new("button", "booking.block.button", FieldKind.Text),
            },
        }, UnitsBlockAsync);
    }

    // Block field value, empty when the field is missing.
    private static string F(IPluginContext ctx, string k) => ctx.Block?.Get(k) ?? "";

    // Query value, empty when the request cannot be read.
    private static string Q(IPluginContext ctx, string k)
    {
        // Any exception while reading the request turns into an empty string, so callers cannot
        // tell an unreadable request from an absent key.
        try { return ctx.Request.Q(k); } catch { return ""; }
    }

    /// <summary>Shared frame for every block: container, heading row.</summary>
    private static void Head(StringBuilder sb, string css, string heading, string intro)
    {
        // The full style sheet is appended on every call, so each block on a page carries its own
        // copy; custom properties fall back to the theme's --accent, --line and similar variables,
        // with fixed colours when those are absent. Classes such as bk-taken, bk-sel, bk-cal-paged
        // and bk-price:empty are set or relied on by the two scripts, so renaming one here needs
        // the same change in the script strings.
        sb.Append(@"<style>.bk{--bk-accent:var(--accent,#2563eb);--bk-line:var(--line,#e5e7eb);--bk-muted:var(--muted,#6b7280);--bk-bg:var(--bg,#fff);--bk-ok:var(--ok,#16a34a);--bk-err:var(--err,#dc2626);--bk-err-text:var(--err-text,#b91c1c);--bk-off:#9ca3af}
.bk-narrow{max-width:760px}
.bk h1{margin:.2em 0 .4em}.bk-kicker{color:var(--bk-muted);font-size:.9em;margin:0}
.bk-card{border:1px solid var(--bk-line);border-radius:12px;padding:18px 20px;margin:16px 0;background:var(--bk-bg)}
.bk-card h2{margin:0 0 10px;font-size:1.2em}
.bk-facts{display:grid;grid-template-columns:max-content 1fr;gap:4px 16px;margin:0 0 14px}.bk-facts dt{color:var(--bk-muted)}.bk-facts dd{margin:0}
.bk-bill{width:100%;border-collapse:collapse}.bk-bill td{padding:6px 0;border-top:1px solid var(--bk-line);vertical-align:top}.bk-bill td:last-child{text-align:right;white-space:nowrap;padding-left:12px}
.bk-bill small{display:block;color:var(--bk-muted);font-size:.85em}.bk-bill tfoot td{font-weight:700;border-top:2px solid currentColor}
.bk-status{padding:12px 16px;border-radius:10px;background:color-mix(in srgb,var(--bk-accent) 10%,transparent)}
.bk-status-declined,.bk-status-expired,.bk-status-cancelled{background:color-mix(in srgb,var(--bk-off) 18%,transparent)}
.bk-status-confirmed{background:color-mix(in srgb,var(--bk-ok) 14%,transparent)}
.bk-alert{padding:12px 16px;border-radius:10px;background:color-mix(in srgb,var(--bk-err) 12%,transparent)}
.bk-btn{cursor:pointer;text-align:center}button.bk-btn{font-family:inherit}
.bk-btn:not(.btn){display:inline-block;border:0;border-radius:999px;padding:12px 22px;background:var(--bk-accent);color:#fff;font:inherit;font-weight:600;text-decoration:none}
.bk-btn-ghost:not(.btn){background:transparent;color:var(--bk-accent);border:1px solid var(--bk-accent)}
.bk-btn[disabled]{opacity:.5;cursor:not-allowed}
.bk-muted{color:var(--bk-muted);font-size:.9em}.bk-pre{white-space:pre-line}
.bk-accept{margin:18px 0}
.bk-form{display:grid;gap:18px;max-width:880px;margin:0 auto}.bk-form .form-field{margin:0}
.bk-row{display:grid;grid-template-columns:repeat(auto-fit,minmax(180px,1fr));gap:16px}
.bk-row-stay{grid-template-columns:minmax(0,2fr) minmax(0,1fr) minmax(0,1fr)}
@media(max-width:640px){.bk-row-stay{grid-template-columns:1fr 1fr}.bk-row-stay .bk-dates{grid-column:1/-1}.bk-form button.bk-btn{width:100%}}
.bk-form .bk-check{display:flex;gap:10px;align-items:flex-start;font-size:.95em}.bk-form .bk-check input{width:auto;margin-top:4px;accent-color:var(--bk-accent)}

.bk-hp{position:absolute!important;left:-9999px!important;width:1px;height:1px;overflow:hidden}
.bk-price{border:1px solid var(--bk-line);border-radius:12px;padding:14px 16px}.bk-price:empty{display:none}
.bk-price .bk-total{font-size:1.3em;font-weight:700}.bk-price .bk-no{color:var(--bk-err-text)}
.bk-cal{display:grid;grid-template-columns:repeat(auto-fill,minmax(250px,1fr));gap:20px}
.bk-cal-wrap{position:relative;max-width:760px;margin:0 auto}.bk-cal.bk-cal-paged{grid-template-columns:1fr 1fr;gap:28px}.bk-month[hidden]{display:none}
@media(max-width:640px){.bk-cal.bk-cal-paged{grid-template-columns:1fr}}
.bk-cal-nav{position:absolute;inset:-4px 0 auto 0;display:flex;justify-content:space-between;pointer-events:none}
.bk-cal-nav button{pointer-events:auto;width:34px;height:34px;border-radius:50%;border:1px solid var(--bk-line);background:var(--bk-bg);color:inherit;font-size:20px;line-height:1;cursor:pointer}
.bk-cal-nav button:disabled{opacity:.3;cursor:default}
.bk-month h3{margin:0 0 8px;font-size:1em;text-align:center}
.bk-month table{width:100%;border-collapse:separate;border-spacing:3px;table-layout:fixed}
.bk-month th{font-size:.75em;color:var(--bk-muted);font-weight:500}
.bk-month td{text-align:center;padding:6px 0;border-radius:6px;font-size:.9em;background:color-mix(in srgb,var(--bk-ok) 12%,transparent)}
.bk-month td.bk-taken{background:color-mix(in srgb,var(--bk-err) 16%,transparent);color:color-mix(in srgb,currentColor 55%,transparent);text-decoration:line-through}
.bk-month td.bk-past{background:transparent;color:var(--bk-muted);opacity:.5}
.bk-month td.bk-empty{background:transparent}
.bk-month td.bk-free{cursor:pointer}.bk-month td.bk-sel{background:var(--bk-accent);color:#fff}
.bk-legend{display:flex;gap:16px;flex-wrap:wrap;justify-content:center;font-size:.85em;color:var(--bk-muted);margin-top:14px}
.bk-legend i{display:inline-block;width:12px;height:12px;border-radius:3px;margin-right:6px;vertical-align:-1px}
.bk-legend i.bk-lg-free{background:color-mix(in srgb,var(--bk-ok) 25%,transparent)}.bk-legend i.bk-lg-taken{background:color-mix(in srgb,var(--bk-err) 30%,transparent)}
.bk-units{display:grid;grid-template-columns:repeat(auto-fit,minmax(min(100%,230px),1fr));gap:22px}
.bk-unit{border:1px solid var(--bk-line);border-radius:14px;overflow:hidden;display:flex;flex-direction:column;background:var(--bk-bg)}
.bk-unit img{width:100%;aspect-ratio:4/3;object-fit:cover;display:block}
.bk-unit-body{padding:16px 18px 18px;display:flex;flex-direction:column;gap:8px;flex:1}.bk-unit h3{margin:0;font-size:1.15em}.bk-unit-body p{margin:0}
.bk-unit .bk-from{font-weight:700;margin-top:auto;padding-top:6px}.bk-unit .bk-btn{align-self:flex-start;flex:0 0 auto;margin-top:auto}.bk-unit .bk-from+.bk-btn{margin-top:4px}</style>");
        // Opens the section and the container but never closes them; every caller has to append
        // the closing div and section tags after its own content.
        sb.Append($@"<section class=""section bk {css}""><div class=""container"">");
        // The intro wrapper appears only when heading or intro has text, so a block with neither
        // gets no empty div.
        if (heading.Length > 0 || intro.Length > 0)
        {
            sb.Append(@"<div class=""section__intro"">");
            // Heading and intro both go through B.H before insertion.
            if (heading.Length > 0) sb.Append($"<h2>{B.H(heading)}</h2>");
            if (intro.Length > 0) sb.Append($"<p>{B.H(intro)}</p>");
            sb.Append(@"</div>");
        }
    }

    // ---- JSON endpoint ----------------------------------------------------------------------

    /// <summary>
    /// Occupied days of one unit for the date picker.
    /// GET ?einheit=&amp;von=&amp;bis= (defaults: today + 3 months, max 400 days).
    /// </summary>
    private static async Task<PluginResult> BusyAsync(IPluginContext ctx, CancellationToken ct)
    {
        // A fresh store over ctx.Data serves both the unit lookup and all the later reads for this
        // request.
        var store = new BookingStore(ctx.Data);
        var key = ctx.Request.Q("einheit").Trim();
        var units = await store.UnitsAsync(ct);
        // The trimmed key goes through B.Slug before being compared with each unit's Slug, and the
        // first match wins.
        var unit = units.FirstOrDefault(u => u.Slug == B.Slug(key));
        // An unknown slug and an inactive unit both get the same 404 with ok false and a
        // translated message, so the picker cannot tell them apart.
        if (unit is null || !unit.Active)
            return PluginResult.Json(new JsonObject { ["ok"] = false, ["error"] = ctx.T("booking.err.unknownUnit") }, 404);

        // From here the endpoint only computes the query window: from is at least today, to is
        // after from, and the span is at most 400 days.
        var today = B.Today;
        var limit = today.AddYears(10);
        // A von after today is kept but capped at today plus ten years; a missing, unparsable or
        // non-future von falls back to today. Example: von of today + 5 days gives today + 5,
        // while yesterday gives today.
        var from = B.Day(ctx.Request.Q("von")) is { } f && f > today
            ? (f < limit ? f : limit) : today;  // no past arrivals
        // A bis that is missing or not after from becomes from plus three months; for example, bis
        // equal to from gives from + 3 months.
        var to = B.Day(ctx.Request.Q("bis")) is { } t && t > from ? t : from.AddMonths(3);
        // Example: from = today and bis = today + 500 days gives 500 > 400, so to becomes today +
        // 400.
        if (to.DayNumber - from.DayNumber > 400) to = from.AddDays(400);   // keeps the JSON small

        // TakenDaysAsync also receives the full unit list; the SortedSet drops duplicates and
        // orders the days, so the taken array goes out ascending and unique.
        var taken = new SortedSet<DateOnly>(await store.TakenDaysAsync(unit, units, from, to, ct));
        // The minimum stay and the arrival day go out WITH the occupied days,
        // only where they deviate from the unit's default.
        var seasons = await store.SeasonsAsync(unit.PropertyId, ct);
        // Rates are loaded for this one unit only, while seasons are loaded for the whole property
        // the unit belongs to.
        var rates = await store.RatesAsync(new[] { unit.Id }, ct);
        // A stored minimum of zero or below counts as one night, both here and for every per-day
        // value below.
        var baseMin = Math.Max(1, unit.BaseMinNights);
        var min = new JsonObject();
        var norm = new JsonArray();
        // The window is half-open: to itself is never checked, matching the range handed to
        // TakenDaysAsync.
        for (var tag = from; tag < to; tag = tag.AddDays(1))
        {
            // RateOf returns a pair, and only its rate row is used here, for MinNights and
            // ArrivalDays.
            var rt = Pricing.RateOf(unit, tag, seasons, rates).Rate;
            // Only days whose floored minimum differs from baseMin are written out. Example:
            // baseMin 3 and a day rate of 7 adds that day with 7; a day rate of 0 becomes 1 and is
            // added because 1 differs from 3.
            if (Math.Max(1, rt.MinNights) != baseMin) min[B.Iso(tag)] = Math.Max(1, rt.MinNights);
            // An empty ArrivalDays list means any weekday may start a stay; otherwise every day
            // whose weekday, mapped through B.IsoDay, is not in the list goes into noStart.
            if (rt.ArrivalDays.Count > 0 && !rt.ArrivalDays.Contains(B.IsoDay(tag.DayOfWeek))) norm.Add(B.Iso(tag));
        }
        // Taken days are written from the sorted set, each formatted with B.Iso like the keys of
        // min and the entries of noStart.
        var days = new JsonArray();
        foreach (var d in taken) days.Add(B.Iso(d));
        // The answer always has ok, unit, minNights, taken, noStart and min; min and noStart hold
        // only exceptions to the unit's defaults, so a unit without seasonal rules sends two empty
        // collections.
        return PluginResult.Json(new JsonObject { ["ok"] = true, ["unit"] = unit.Slug, ["minNights"] = baseMin, ["taken"] = days, ["noStart"] = norm, ["min"] = min }, 200);
    }

    // ---- form parts -------------------------------------------------------------------------

    /// <summary>Range date picker whose occupied days are loaded for the given unit.</summary>
    private static void Picker(StringBuilder sb, string name, string label, string unitSlug, string value, string placeholder)
    {
        // The busy URL carries the unit's slug, escaped with Uri.EscapeDataString; Script rewrites
        // data-dp-busy-url whenever the form's unit changes, so the slug given here only covers
        // the first load. Script reads a field named zeitraum as "from..to" and sets it in that
        // form after a calendar selection, so the value passed in should use the same format. The
        // placeholder appears twice: as data-placeholder and as the initial display text.
        sb.Append(@"<div class=""form-field bk-dates""><label>").Append(B.H(label)).Append("</label>")
          .Append(@"<div class=""mat-dp"" data-dp-mode=""range"" data-dp-min=""today"" data-dp-busy-url=""")
          .Append(B.H(BusyPath + "?einheit=" + Uri.EscapeDataString(unitSlug))).Append(@""">")
          .Append(@"<button type=""button"" class=""mat-input mat-dp-btn-trigger"" data-dp-btn>")
          .Append(@"<span class=""mat-dp-display mat-dp-placeholder"" data-dp-display data-placeholder=""")
          .Append(B.H(placeholder)).Append(@""">").Append(B.H(placeholder)).Append("</span>")
          .Append(@"<span class=""mat-dp-icon"" aria-hidden=""true""><svg viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""1.8"" stroke-linecap=""round"" stroke-linejoin=""round"">")
          .Append(@"<rect x=""3"" y=""5"" width=""18"" height=""16"" rx=""2""/><path d=""M3 9h18""/><path d=""M8 3v4""/><path d=""M16 3v4""/></svg></span></button>")
          .Append(@"<input type=""hidden"" name=""").Append(name).Append(@""" value=""").Append(B.H(value))
          .Append(@""" data-dp-input></div></div>");
    }

    /// <summary>The request form: unit, dates, party, optional fees, contact and consent; the price
    /// box below fills while the guest types. A unit set in the block, or asked for by ?einheit=, is
    /// preselected.</summary>
    private static async Task<string> RequestBlockAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new BookingStore(ctx.Data);
        var units = (await store.UnitsAsync(ct)).Where(u => u.Active).ToList();
        var sb = new StringBuilder(PickerAssets);
        Head(sb, "bk-request", F(ctx, "heading") is { Length: > 0 } h ? h
            : ctx.T("booking.block.requestHeading"), F(ctx, "intro"));
        if (units.Count == 0)
            return sb.Append($"<p>{ctx.T("booking.block.noUnits")}</p></div></section>").ToString();
        // A unit fixed in the block is not offered as a choice; otherwise ?einheit= or the first
        // unit is preselected.
        var fixedUnit = units.FirstOrDefault(u => u.Slug == F(ctx, "unit"));
        var chosen = fixedUnit ?? units.FirstOrDefault(u => u.Slug == Q(ctx, "einheit")) ?? units[0];
        // Script reads each unit's house and id from this map to show only the optional fees that
        // belong to the chosen unit.
        var map = new JsonObject();
        foreach (var u in units) map[u.Slug] = new JsonArray(u.PropertyId, u.Id);
        // The form carries the addresses of the price and busy routes and the texts Script writes
        // into the price box.
        sb.Append("<script type=\"application/json\" class=\"bk-units-json\">")
          .Append(map.ToJsonString()).Append("</script>")
          .Append($"<form id=\"anfrage\" class=\"bk-form\" method=\"post\" action=\"{BookingPublic.RequestPath}\""
              + $" data-price=\"{BookingPlugin.PricePath}\" data-busy=\"{BusyPath}\"")
          .Append($" data-t-taken=\"{B.H(ctx.T("booking.block.takenNote"))}\" data-t-total=\""
              + $"{B.H(ctx.T("booking.public.total"))}\"")
          .Append($" data-t-night=\"{B.H(ctx.T("booking.block.night"))}\" data-t-nights=\""
              + $"{B.H(ctx.T("booking.block.nights"))}\"><div class=\"bk-row bk-row-stay\">")
          .Append(fixedUnit is not null
              ? $"<input type=\"hidden\" name=\"einheit\" value=\"{B.H(fixedUnit.Slug)}\">"
              : FormField(ctx.T("booking.block.unit"), "<select name=\"einheit\">"
                  + string.Concat(units.Select(u =>
                      $"<option value=\"{B.H(u.Slug)}\"{(u == chosen ? " selected" : "")}>"
                      + $"{B.H(u.Name)} {B.H(ctx.T("booking.block.upTo", u.GuestsMax))}</option>"))
                  + "</select>"));
        // Dates asked for by ?anreise= and ?abreise= fill the picker.
        Picker(sb, "zeitraum", ctx.T("booking.block.dates"), chosen.Slug,
            Q(ctx, "anreise") is { Length: > 0 } a ? a + ".." + Q(ctx, "abreise") : "",
            ctx.T("booking.block.pickDates"));
        string Number(string name, string value, int min)
            => $"<input type=\"number\" name=\"{name}\" value=\"{value}\" min=\"{min}\" max=\"20\">";
        sb.Append(FormField(ctx.T("booking.block.adults"), Number("erwachsene", "2", 1)))
          .Append(FormField(ctx.T("booking.block.children"), Number("kinder", "0", 0))).Append("</div>");
        // One box per optional fee of the houses offered, marked with its house and unit for Script.
        foreach (var fee in (await Task.WhenAll(units.Select(u => u.PropertyId).Distinct()
                     .Select(p => store.FeesAsync(p, ct)))).SelectMany(f => f).Where(f => f.Optional))
            sb.Append($"<label class=\"bk-check\" data-house=\"{fee.PropertyId}\" data-unit=\""
                  + $"{fee.UnitId}\"><input type=\"checkbox\" name=\"extras\" value=\""
                  + $"{fee.Id}\" data-fee=\"{fee.Id}\"> ")
              .Append($"<span>{B.H(fee.Name)} ({B.H(B.Money(ctx.T, fee.Amount, BookingPlugin.Currency(ctx)))} "
                  + $"{B.H(FeePer.Label(ctx.T, fee.Per))})</span></label>");
        string Text(string name, string type, string label, bool required)
            => FormField(label, $"<input type=\"{type}\" name=\"{name}\"{(required ? " required" : "")}>");
        // Contact, message and consent; the submit button stays disabled until the price says the
        // stay can be requested.
        sb.Append("<div class=\"bk-row\">").Append(Text("name", "text", ctx.T("booking.block.name"), true))
          .Append(Text("email", "email", ctx.T("booking.block.email"), true))
          .Append(Text("telefon", "tel", ctx.T("booking.block.phone"), false)).Append("</div>")
          .Append(FormField(ctx.T("booking.block.message"),
              "<textarea name=\"nachricht\" rows=\"3\"></textarea>"))
          .Append($"<label class=\"bk-check\"><input type=\"checkbox\" name=\"consent\" value=\"1\" required> <span>"
              + $"{ctx.T("booking.block.consent")} ")
          .Append($"(<a href=\"{B.H(ctx.Settings.Get(BookingPlugin.PrivacyKey) ?? "/datenschutz")}\">"
              + $"{ctx.T("booking.block.privacy")}</a>)</span></label>")
          .Append($"<div class=\"bk-price\"></div><p><button class=\"btn bk-btn\" type=\"submit\" disabled>"
              + $"{ctx.T("booking.block.submit")}</button></p></form>")
          .Append("<script>").Append(Script).Append("</script></div></section>");
        return sb.ToString();
    }

    /// <summary>The occupancy of one unit month by month, from this month on; taken nights are struck
    /// through, and two clicks on free days hand the range to the request form.</summary>
    private static async Task<string> CalendarBlockAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new BookingStore(ctx.Data);
        var units = await store.UnitsAsync(ct);
        // The block's unit, else the one asked for by ?einheit=, else the first active unit.
        var unit = units.FirstOrDefault(u => u.Active
                && u.Slug == (F(ctx, "unit") is { Length: > 0 } s ? s : Q(ctx, "einheit")))
            ?? units.FirstOrDefault(u => u.Active);
        var sb = new StringBuilder();
        Head(sb, "bk-calendar", F(ctx, "heading") is { Length: > 0 } h ? h
            : unit is null ? ctx.T("booking.block.occupancy")
            : ctx.T("booking.block.occupancyOf", unit.Name), "");
        if (unit is null)
            return sb.Append($"<p>{ctx.T("booking.block.noUnits")}</p></div></section>").ToString();
        // The block shows 2, 3, 6 or 12 months; anything else gives 12.
        var months = int.TryParse(F(ctx, "months"), out var m) && m is 2 or 3 or 6 or 12 ? m : 12;
        var (today, first) = (B.Today, new DateOnly(B.Today.Year, B.Today.Month, 1));
        var taken = await store.TakenDaysAsync(unit, units, first, first.AddMonths(months), ct);
        // CalendarScript pages through the months with these buttons and shows one or two at once.
        sb.Append($"<div class=\"bk-cal-wrap\"><div class=\"bk-cal-nav\" hidden><button type=\"button\" class=\"bk-cal-prev\" aria-label=\""
              + $"{ctx.T("booking.block.prevMonth")}\">‹</button>")
          .Append($"<button type=\"button\" class=\"bk-cal-next\" aria-label=\""
              + $"{ctx.T("booking.block.nextMonth")}\">›</button></div><div class=\"bk-cal\" data-unit=\""
              + $"{B.H(unit.Slug)}\">");
        for (var month = first; month < first.AddMonths(months); month = month.AddMonths(1))
        {
            // Weeks start on Monday; the days before the 1st are empty cells.
            sb.Append($"<div class=\"bk-month\"><h3>{B.H(B.Month(ctx.T, month))}</h3><table><thead><tr>")
              .Append(string.Concat(Enumerable.Range(1, 7).Select(d => $"<th>{B.H(B.DayName(ctx.T, d))}</th>")))
              .Append("</tr></thead><tbody><tr>")
              .Append(string.Concat(Enumerable.Repeat("<td class=\"bk-empty\"></td>",
                  B.IsoDay(month.DayOfWeek) - 1)));
            for (var day = month; day.Month == month.Month; day = day.AddDays(1))
            {
                if (day > month && B.IsoDay(day.DayOfWeek) == 1) sb.Append("</tr><tr>");
                // Past days cannot be chosen; the others carry their day for CalendarScript.
                sb.Append(day < today ? "<td class=\"bk-past\">"
                        : $"<td class=\"{(taken.Contains(day) ? "bk-taken" : "bk-free")}\" data-day=\""
                            + $"{B.Iso(day)}\">")
                  .Append(day.Day).Append("</td>");
            }
            sb.Append("</tr></tbody></table></div>");
        }
        return sb.Append($"</div></div><div class=\"bk-legend\"><span><i class=\"bk-lg-free\"></i>"
              + $"{ctx.T("booking.block.free")}</span>")
          .Append($"<span><i class=\"bk-lg-taken\"></i>"
              + $"{ctx.T("booking.block.taken")}</span></div><p class=\"bk-muted\">"
              + $"{ctx.T("booking.block.legend")}</p>")
          .Append("<script>").Append(CalendarScript).Append("</script></div></section>").ToString();
    }

    /// <summary>One card per bookable unit: picture, persons, bedrooms, the lowest nightly price and a
    /// button to the request form with the unit preselected.</summary>
    private static async Task<string> UnitsBlockAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new BookingStore(ctx.Data);
        var units = (await store.UnitsAsync(ct)).Where(u => u.Active).ToList();
        var rates = await store.RatesAsync(units.Select(u => u.Id), ct);
        var link = F(ctx, "link") is { Length: > 0 } l ? l : "#anfrage";
        var sb = new StringBuilder();
        Head(sb, "bk-units-block", F(ctx, "heading") is { Length: > 0 } h ? h
            : ctx.T("booking.block.unitsHeading"), F(ctx, "intro"));
        if (units.Count == 0)
            return sb.Append($"<p>{ctx.T("booking.block.noUnits")}</p></div></section>").ToString();
        sb.Append("<div class=\"bk-units\">");
        foreach (var u in units)
        {
            // "From" is the lowest nightly price of the unit's rates and its base price, left out
            // when there is none.
            var from = rates.Where(r => r.UnitId == u.Id && r.Price > 0).Select(r => r.Price)
                .Append(u.BasePrice).Where(p => p > 0).DefaultIfEmpty().Min();
            // The button adds ?einheit= to the link: before an anchor on this page, else to the
            // link's own query.
            var href = link.StartsWith('#') ? "?einheit=" + Uri.EscapeDataString(u.Slug) + link
                : link + (link.Contains('?') ? "&" : "?") + "einheit=" + Uri.EscapeDataString(u.Slug);
            sb.Append("<article class=\"bk-unit\">")
              .Append(u.Image.Length > 0 ? $"<img src=\"{B.H(u.Image)}\" alt=\"\" loading=\"lazy\">" : "")
              .Append($"<div class=\"bk-unit-body\"><h3>{B.H(u.Name)}</h3>")
              // The first non-empty line of the description is its teaser.
              .Append(u.Description.Split('\n',
                      StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                  .FirstOrDefault() is { } line ? $"<p>{B.H(line)}</p>" : "")
              .Append($"<p class=\"bk-muted\">{B.H(u.GuestsMax > u.GuestsStd
                  ? ctx.T("booking.block.personsRange", u.GuestsStd, u.GuestsMax)
                  : ctx.T("booking.block.persons", u.GuestsMax))}")
              .Append(u.Bedrooms > 0
                  ? " · " + B.H(u.Bedrooms == 1 ? ctx.T("booking.block.bedroom")
                      : ctx.T("booking.block.bedrooms", u.Bedrooms)) : "")
              .Append("</p>")
              .Append(from > 0
                  ? $"<p class=\"bk-from\">{B.H(ctx.T("booking.block.fromPerNight",
                      B.Money(ctx.T, from, BookingPlugin.Currency(ctx))))}</p>"
                  : "")
              .Append($"<a class=\"btn bk-btn\" href=\"{B.H(href)}\">"
                  + $"{B.H(F(ctx, "button") is { Length: > 0 } b ? b
                      : ctx.T("booking.block.enquire"))}</a></div></article>");
        }
        return sb.Append("</div></div></section>").ToString();
    }

    /// <summary>A labelled form field around the given control markup.</summary>
    internal static string FormField(string label, string control) =>
        $@"<div class=""form-field""><label>{B.H(label)}</label>{control}</div>";
}
