// Stand-in for the nhpup popup script (nhpup_1.1.js), which the page-head control loads for the
// active notifications web part (AdditionalPageHeadDelegate). Nothing calls nhpup, so the file is
// this header only; see the README. host/frontend serves it as rau/nhpup_1.1.js.
