/* Stand-in for the NorreRo CMS's shared date picker (the CMS is not available): a plain range
 * picker. A click on [data-dp-btn] opens a month; the first day clicked is the arrival, the next
 * one after it the departure, none before data-dp-min. The range goes as "from..to" into
 * [data-dp-input] and shows in [data-dp-display], then a bubbling input event follows.
 * MatDatepicker.setValue(el, value) does the same from code. Taken days are not marked. */
(function () {
  function iso(d) { return d.getFullYear() + '-' + ('0' + (d.getMonth() + 1)).slice(-2) + '-' + ('0' + d.getDate()).slice(-2); }
  function local(day) { return day.split('-').reverse().join('.'); }

  // The display shows the range, or the placeholder while there is none.
  function paint(el) {
    var z = el.querySelector('[data-dp-input]').value.split('..'), display = el.querySelector('[data-dp-display]');
    display.textContent = z.length == 2 ? local(z[0]) + ' – ' + local(z[1]) : display.dataset.placeholder || '';
    display.classList.toggle('mat-dp-placeholder', z.length != 2);
  }

  function setValue(el, value) {
    var input = el.querySelector('[data-dp-input]');
    input.value = value || '';
    paint(el);
    input.dispatchEvent(new Event('input', { bubbles: true }));
  }

  // Opens the month below the field (a second click closes it); arrival first, then departure.
  function open(el) {
    var pop = el.querySelector('.mat-dp-pop');
    if (pop) { pop.remove(); return; }
    var min = el.dataset.dpMin == 'today' ? iso(new Date()) : el.dataset.dpMin || '', from = null, month = new Date();
    month.setDate(1);
    pop = document.createElement('div');
    pop.className = 'mat-dp-pop';
    el.appendChild(pop);
    function button(text, onclick) {
      var b = document.createElement('button');
      b.type = 'button'; b.textContent = text; b.onclick = onclick;
      return b;
    }
    function draw() {
      pop.textContent = '';
      var head = document.createElement('div'), title = document.createElement('span');
      head.className = 'mat-dp-head';
      title.textContent = month.toLocaleDateString(document.documentElement.lang || undefined, { month: 'long', year: 'numeric' });
      head.append(button('‹', function () { month.setMonth(month.getMonth() - 1); draw(); }), title,
        button('›', function () { month.setMonth(month.getMonth() + 1); draw(); }));
      var grid = document.createElement('div');
      grid.className = 'mat-dp-grid';
      // Weeks start on Monday.
      for (var i = 0; i < (month.getDay() + 6) % 7; i++) grid.appendChild(document.createElement('span'));
      for (var d = new Date(month); d.getMonth() == month.getMonth(); d.setDate(d.getDate() + 1)) {
        var b = button(d.getDate(), function () {
          if (!from) { from = this.dataset.day; draw(); return; }
          setValue(el, from + '..' + this.dataset.day);
          pop.remove();
        });
        b.dataset.day = iso(d);
        b.disabled = b.dataset.day < min || (from && b.dataset.day <= from);
        if (b.dataset.day == from) b.className = 'mat-dp-from';
        grid.appendChild(b);
      }
      pop.append(head, grid);
    }
    draw();
  }

  document.addEventListener('click', function (e) {
    var b = e.target.closest('[data-dp-btn]');
    if (b) open(b.closest('.mat-dp'));
  });
  document.querySelectorAll('.mat-dp').forEach(paint);
  window.MatDatepicker = { setValue: setValue };
})();
