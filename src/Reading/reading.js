// The page's side of ReadingViewport: messages go out through chrome.webview.postMessage as JSON
// strings tagged with this page's id, and the host calls back through window.markdone.
(function () {
  "use strict";
  var body = document.body;
  var page = body.dataset.page;
  var root = document.documentElement;

  function post(type, fields) {
    var message = { type: type, page: page };
    for (var key in fields) message[key] = fields[key];
    if (window.chrome && chrome.webview) chrome.webview.postMessage(JSON.stringify(message));
  }

  window.markdone = {
    setZoom: function (zoom) { root.style.setProperty("--reading-zoom", String(zoom)); },
    setTheme: function (theme) { root.setAttribute("data-theme", theme === "dark" ? "dark" : "light"); },
    setChecked: function (offset, value) {
      var box = document.querySelector('input[type="checkbox"][data-offset="' + offset + '"]');
      if (box) box.checked = !!value;
    },
    scrollTo: function (anchor) {
      var target = document.getElementById(anchor);
      if (target) target.scrollIntoView();
    }
  };

  document.addEventListener("change", function (e) {
    var box = e.target;
    if (!box.matches || !box.matches('input[type="checkbox"][data-offset]')) return;
    post("toggle", { offset: parseInt(box.dataset.offset, 10), value: box.checked, version: body.dataset.version || "" });
  });

  document.addEventListener("click", function (e) {
    var link = e.target.closest ? e.target.closest("a[href]") : null;
    if (!link || link.getAttribute("href").charAt(0) === "#") return;
    e.preventDefault();
    post("link", { href: link.href });
  });

  document.addEventListener("keydown", function (e) {
    if (!e.ctrlKey) return;
    var key = e.key === "Tab" ? "tab" : e.key.toLowerCase();
    if (["+", "=", "-", "0", "k", "o", "w", "tab", "l"].indexOf(key) < 0) return;
    e.preventDefault();
    post("key", { key: key, shift: e.shiftKey });
  });

  document.addEventListener("copy", function (e) {
    var text = String(window.getSelection());
    if (!text) return;
    e.preventDefault();
    post("copy", { text: text });
  });

  var pending = false;
  window.addEventListener("scroll", function () {
    if (pending) return;
    pending = true;
    setTimeout(function () { pending = false; post("scroll", { y: window.scrollY }); }, 200);
  });

  var scroll = parseFloat(body.dataset.scroll);
  if (isFinite(scroll) && scroll > 0) window.scrollTo(0, scroll);
  post("ready", {});
})();
