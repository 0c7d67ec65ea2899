// Stand-in for the avatar module's renderer: polls the host's state and shows it as text, the
// level as a bar and the model's preview picture. No 3D model is drawn.
(function () {
  var catalog = null;
  function show(state) {
    var model = (catalog && catalog.models.filter(function (m) { return m.id === state.modelId; })[0]) || { title: state.modelId };
    document.getElementById('model').textContent = model.title + ' · ' + state.inputMode;
    document.getElementById('running').textContent = state.running ? 'Аватар запущен' : (state.checking ? 'Проверка' : 'Аватар остановлен');
    document.querySelector('#mouth div').style.width = Math.round((state.level || 0) * 100) + '%';
    document.getElementById('preview').src = 'previews/' + state.modelId + '-waist.png';
    document.getElementById('tracking').textContent = state.tracking ? JSON.stringify(state.tracking.face) : '';
  }
  function poll() {
    fetch('state', { cache: 'no-store' }).then(function (r) { return r.json(); }).then(show).catch(function () {}).then(function () { setTimeout(poll, 200); });
  }
  fetch('catalog.json').then(function (r) { return r.json(); }).then(function (c) { catalog = c; }).catch(function () {}).then(poll);
})();
