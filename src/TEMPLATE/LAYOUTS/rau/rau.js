// The product's jQuery alias. Loaded right after jquery-1.9.1.min.js (AdditionalPageHeadDelegate,
// the e-mail templates web part); the code and its inline scripts call jQuery as $rau. The page's $
// goes back to whatever held it before; jQuery stays global so plugins loaded later extend $rau.
var $rau = jQuery.noConflict();
