// Rich-text bodies and text box heights. Loaded after tinymce.min.js on the reading category list
// forms (list URL containing "rausettings", AdditionalPageHeadDelegate) and by the e-mail templates
// web part, which also calls setTextBoxHeight(id) from _spBodyOnLoadFunctionNames.

var rauMinTextBoxHeight = 200;

// Makes the text box (or its editor) tall enough for its text, and never lower than the minimum.
function setTextBoxHeight(id) {
    var editor = window.tinymce ? tinymce.get(id) : null;
    if (editor) {
        if (editor.initialized) {
            editor.theme.resizeTo(null, Math.max(rauMinTextBoxHeight, editor.getBody().scrollHeight));
        } else {
            editor.on('init', function () { setTextBoxHeight(id); });
        }
        return;
    }
    var box = document.getElementById(id);
    if (box) {
        box.style.height = 'auto';
        box.style.height = Math.max(rauMinTextBoxHeight, box.scrollHeight) + 'px';
    }
}

// Mail tokens such as [<RECIPIENT.FIRSTNAME>] would be taken for HTML tags and dropped by the
// editor; their angle brackets are entity-encoded instead (MailHelper reads both forms).
function rauEscapeTokens(html) {
    return html.replace(/[\[{][<A-Za-z0-9:; ()^\-&.,_#>]*[\]}]/g, function (token) {
        return token.replace(/</g, '&lt;').replace(/>/g, '&gt;');
    });
}

// Puts a TinyMCE editor on the text box; the editor writes its HTML back to it when the form posts.
function rauAddEditor(box) {
    if (!window.tinymce || tinymce.get(box.id)) {
        return;
    }
    tinymce.init({
        selector: '#' + box.id,
        menubar: false,
        plugins: 'lists link paste code',
        toolbar: 'undo redo | bold italic underline | bullist numlist | link | code',
        // Mail bodies keep their links as written, not made relative to this page.
        convert_urls: false,
        readonly: box.disabled ? 1 : 0,
        setup: function (editor) {
            editor.on('BeforeSetContent', function (e) {
                e.content = rauEscapeTokens(e.content);
            });
        }
    });
}

function rauRemoveEditor(box) {
    var editor = window.tinymce ? tinymce.get(box.id) : null;
    if (editor) {
        editor.remove();
    }
}

$rau(function () {
    // Reading category forms: each body text box (id ending "Body") has an "is rich text" check box
    // next to it (id ending "BodyIsRichText"); the editor follows that check box.
    $rau('textarea[id$="Body"]').each(function () {
        var box = this;
        var richText = document.getElementById(box.id.replace(/txt([A-Za-z]+Body)$/, 'cb$1IsRichText'));
        if (!richText || richText === box) {
            return;
        }
        if (richText.checked) {
            rauAddEditor(box);
        }
        $rau(richText).change(function () {
            if (richText.checked) {
                rauAddEditor(box);
            } else {
                rauRemoveEditor(box);
            }
        });
    });

    // E-mail templates web part: the body in the "richText" cell is saved as rich text, unless the
    // template on screen says otherwise (its rich-text flag, the fourth column of the hidden field hf).
    $rau('td.richText textarea').each(function () {
        var hf = $rau('input[type="hidden"][id$="_hf"]').val() || '';
        if (hf.split(';#')[4] !== 'False') {
            rauAddEditor(this);
        }
    });
});
