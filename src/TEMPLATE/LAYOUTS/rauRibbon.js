// Loaded with jQuery and rau.js on every page AdditionalPageHeadDelegate serves. Nothing in the
// product's code (server code, markup, features or other scripts) calls a function of this file, so
// it defines nothing.
