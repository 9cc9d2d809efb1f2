// On a survey's overview page (AdditionalPageHeadDelegate): when the survey is a Reading
// Questionnaire on a site that uses the product, puts a link to its answers summary page
// (rauListId) at the top of the page. The delegate declares rauListId, rauEnabled, rauSurvey (and
// rauSurveyUsedByNotificationCycle, not needed here) before this file.
$rau(function () {
    if (typeof rauListId === 'undefined' || !window.rauEnabled || !window.rauSurvey) {
        return;
    }
    var link = $rau('<a class="rau-summary-link"></a>').attr('href', rauListId).text('Reading Questionnaire answers summary');
    var box = $rau('<div class="rau-summary"></div>').append(link);
    var main = $rau('#DeltaPlaceHolderMain, #MSO_ContentTable, form').first();
    (main.length ? main : $rau('body')).prepend(box);
});
