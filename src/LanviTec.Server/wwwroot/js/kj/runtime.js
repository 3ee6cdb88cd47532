/* Stand-in for the KJ Studio renderer (the engine's runtime.js), which is not in this repository.
   It only lets exported templates load: yayinaBagla keeps the template and answers the engine's
   play/next/update/stop calls without drawing anything. */
var SelvabexKj = {
  yayinaBagla: function (kok, sablon, secenek) {
    kok.setAttribute("data-sablon", sablon.id);
    window.play = window.next = window.stop = window.update = function () {};
  }
};
