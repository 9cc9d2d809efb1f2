// A small popup (tooltip) that follows the mouse: nhpup.popup(html) shows the HTML next to the
// pointer until the mouse leaves the element it was over, or nhpup.hide(). Loaded for the active
// notifications web part (AdditionalPageHeadDelegate).
var nhpup = {
    box: null,
    x: 0,
    y: 0,

    popup: function (html, options) {
        var self = this;
        if (!self.box) {
            self.box = document.createElement('div');
            self.box.className = 'nhpup';
            self.box.style.cssText = 'position:absolute;z-index:10000;display:none;padding:4px 8px;'
                + 'background:#ffffe1;border:1px solid #999;font-size:12px;box-shadow:2px 2px 4px #ccc;';
            document.body.appendChild(self.box);
            document.addEventListener('mousemove', function (e) {
                self.x = e.pageX;
                self.y = e.pageY;
                self.place();
            });
        }
        self.box.style.width = options && options.width ? options.width + 'px' : 'auto';
        self.box.innerHTML = html;
        self.box.style.display = 'block';
        self.place();
        var target = window.event ? (window.event.currentTarget || window.event.target) : null;
        if (target && target.addEventListener) {
            var leave = function () {
                self.hide();
                target.removeEventListener('mouseleave', leave);
            };
            target.addEventListener('mouseleave', leave);
        }
    },

    hide: function () {
        if (this.box) {
            this.box.style.display = 'none';
        }
    },

    place: function () {
        if (this.box && this.box.style.display === 'block') {
            this.box.style.left = (this.x + 12) + 'px';
            this.box.style.top = (this.y + 12) + 'px';
        }
    }
};
