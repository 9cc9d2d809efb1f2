// The tests of an expected answer on rauSetSurveyAnswer.aspx. The page's script variables hold the
// client ids of each row's parts (testRow_n, spanPropAndValue_n, ...; h_... the ids of the hidden
// fields the choices are posted in). A test is added by choosing And or Or: after a test (its second
// And/Or, then the + link), or before the next row (its first And/Or, which starts a new group).
// _TestIndex holds the index of the last test.

function rauStyle(id, name, value) {
    var element = id ? document.getElementById(id) : null;
    if (element) element.style[name] = value;
}

function rauValidator(id, enabled) {
    var validator = id ? document.getElementById(id) : null;
    if (validator && typeof ValidatorEnable == 'function') ValidatorEnable(validator, enabled);
}

function rauSelect(id, hiddenId, value) {
    var select = id ? document.getElementById(id) : null;
    if (select) select.value = value;
    if (hiddenId) document.getElementById(hiddenId).value = value;
}

// Row n becomes the last test; the row after it offers its first And/Or.
function rauShowTest(n) {
    rauStyle(window['testRow_' + n], 'display', 'block');
    rauStyle(window['spanPropAndValue_' + n], 'display', 'inline');
    rauStyle(window['spanSecondAndOr_' + n], 'display', 'inline');
    rauValidator(window['reqTB_' + n], true);
    if (n > 0) rauStyle(window['spanPlusMinus_' + (n - 1)], 'display', 'none');
    rauStyle(window['spanPlusMinus_' + n], 'display', 'inline');
    rauStyle(window['minusLink_' + n], 'visibility', n > 0 ? 'visible' : 'hidden');
    rauStyle(window['testRow_' + (n + 1)], 'display', 'block');
    document.getElementById('_TestIndex').value = n;
}

function onChangeOperator(select, hiddenId) {
    document.getElementById(hiddenId).value = select.value;
}

function onChangeFirstAndOr(select, hiddenId, n, minusLinkId, previousAddLinkId, previousFirstSpanId) {
    document.getElementById(hiddenId).value = select.value;
    if (select.value != 'None' && n > parseInt(document.getElementById('_TestIndex').value, 10)) rauShowTest(n);
}

function onChangeSecondAndOr(select, hiddenId, n, addLinkId, nextFirstSpanId) {
    document.getElementById(hiddenId).value = select.value;
    rauStyle(addLinkId, 'visibility', select.value == 'None' ? 'hidden' : 'visible');
}

function DisplayNextTest(nextRowId, firstSpanId, nextPropAndValueId, nextSecondSpanId, plusMinusId, nextPlusMinusId,
    nextValidatorId, rowAfterNextId, firstSpanAfterNextId, secondAndOrId, hiddenFirstAndOrId, hiddenSecondAndOrId) {
    if (!nextRowId) return;
    rauShowTest(parseInt(nextRowId.substring(nextRowId.lastIndexOf('_') + 1), 10));
}

// Removes the last test: its row offers its first And/Or again, the test before it is the last.
function RemoveThisTest(rowId, previousPlusMinusId, validatorId, firstSpanId, nextFirstSpanId, propAndValueId, secondSpanId,
    previousSecondAndOrId, plusMinusId) {
    var n = parseInt(rowId.substring(rowId.lastIndexOf('_') + 1), 10);
    if (n == 0) return;
    rauStyle(window['testRow_' + (n + 1)], 'display', 'none');
    rauStyle(propAndValueId, 'display', 'none');
    rauStyle(secondSpanId, 'display', 'none');
    rauStyle(plusMinusId, 'display', 'none');
    rauValidator(validatorId, false);
    rauSelect(window['ddPropAndOr_' + n], window['h_ddPropAndOr_' + n], 'None');
    rauSelect(window['ddSecondAndOr_' + n], window['h_ddSecondAndOr_' + n], 'None');
    rauSelect(window['ddSecondAndOr_' + (n - 1)], window['h_ddSecondAndOr_' + (n - 1)], 'None');
    rauStyle(window['addLink_' + (n - 1)], 'visibility', 'hidden');
    rauStyle(previousPlusMinusId, 'display', 'inline');
    document.getElementById('_TestIndex').value = n - 1;
}

// Saves the tests and checks the sample answer against them (the page's hidden Test Answer button).
function rauTestAnswer() {
    document.getElementById(_btnTestAnswer).click();
}
