// The MelvoVia menu. The program posts {command: 'initPopupMenu', parameters: {port, items: [{id, text}]}}
// to the top window; this shows a button that opens the menu, and the item clicked is sent to the
// program as http://localhost:<port>/?command=<id>, which its HTTP dispatcher hands to the menu.
(function () {
    'use strict';
    if (window.top !== window) {
        return;
    }
    var host = null;

    window.addEventListener('message', function (event) {
        var message = event.data;
        if (message && message.command === 'initPopupMenu' && message.parameters) {
            chrome.storage.local.set({ menu: message.parameters });
            showMenu(message.parameters);
        }
    });

    // The menu is posted once, when the browser starts; every page loaded later shows it again.
    chrome.storage.local.get('menu', function (stored) {
        if (stored && stored.menu && !host) {
            showMenu(stored.menu);
        }
    });

    function showMenu(menu) {
        if (host) {
            host.remove();
        }
        host = document.createElement('div');
        host.id = 'melvovia-menu';
        var root = host.attachShadow({ mode: 'open' });
        var style = document.createElement('style');
        style.textContent =
            ':host { all: initial; position: fixed; top: 4px; right: 4px; z-index: 2147483647; font: 13px sans-serif; }' +
            'button { font: inherit; padding: 2px 8px; cursor: pointer; }' +
            'ul { list-style: none; margin: 2px 0 0; padding: 2px 0; background: #fff; color: #000; border: 1px solid #888; box-shadow: 2px 2px 6px rgba(0,0,0,.3); }' +
            'li { padding: 4px 16px; cursor: pointer; white-space: nowrap; }' +
            'li:hover { background: #cde; }' +
            'li.separator { padding: 0; margin: 2px 0; border-top: 1px solid #ccc; cursor: default; }';
        var button = document.createElement('button');
        button.textContent = 'MelvoVia \u25BE';
        var list = document.createElement('ul');
        list.hidden = true;
        button.addEventListener('click', function () {
            list.hidden = !list.hidden;
        });
        menu.items.forEach(function (item) {
            var li = document.createElement('li');
            if (item.text === '-') {
                li.className = 'separator';
            } else {
                li.textContent = item.text;
                li.addEventListener('click', function () {
                    list.hidden = true;
                    sendCommand(menu.port, item.id);
                });
            }
            list.appendChild(li);
        });
        root.append(style, button, list);
        (document.body || document.documentElement).appendChild(host);
    }

    // An image request, as the program's start page sends its commands: no CORS answer needed.
    function sendCommand(port, id) {
        new Image().src = 'http://localhost:' + port + '/?command=' + encodeURIComponent(id) + '&timestamp=' + Date.now();
    }
})();
