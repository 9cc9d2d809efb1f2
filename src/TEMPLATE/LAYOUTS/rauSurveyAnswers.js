// The survey answers page (rauSurveyAnswers.aspx): a Text question's button opens the page of its
// expected answer, which comes back here when it is saved.
function openSetAnswerDialog(listId, field) {
    window.location.href = 'rauSetSurveyAnswer.aspx?List=' + encodeURIComponent(listId) + '&Field=' + encodeURIComponent(field)
        + '&Source=' + encodeURIComponent(window.location.href);
}
