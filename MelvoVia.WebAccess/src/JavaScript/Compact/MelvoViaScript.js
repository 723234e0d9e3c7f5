// DTB: the page-side helpers that MelvoVia.WebAccess.ScriptEngine calls. The build puts Sizzle in
// front of this file in the embedded resource, so a window that has DTB has Sizzle too. WebDriver
// runs the resource as a function body, so DTB is set on window.
window.DTB = (function () {
  'use strict';

  var htmlNamespace = 'http://www.w3.org/1999/xhtml';
  // Loose text next to elements is wrapped in this tag. No page uses it, so the indexes of the
  // page's own elements stay the same.
  var textTag = 'dtb-text';
  // Only text children; their text is left out of the tree.
  var noTextTags = ['script', 'style', 'noscript'];
  var selectionOutline = '2px solid red';
  var listeners = null;
  var selection = null;

  function tagOf(node) {
    return node.nodeName.toLowerCase();
  }

  function collapse(text) {
    return text.replace(/\s+/g, ' ').trim();
  }

  function absoluteUrl(url) {
    try {
      return new URL(url, document.baseURI).href;
    } catch (e) {
      return url;
    }
  }

  // The fields of MelvoVia.DataModel.DocumentTree.NodeContent for one element. Empty fields are
  // left out; InnerText is built from the children by TreeNode.Init.
  function elementContent(element) {
    var content = { TagName: tagOf(element) };
    var attributes = { Id: 'id', ClassName: 'class', Name: 'name', Content: 'content' };
    for (var field in attributes) {
      var value = element.getAttribute(attributes[field]);
      if (value) {
        content[field] = collapse(value);
      }
    }
    if (element.hasAttribute('href')) {
      content.HRef = absoluteUrl(element.getAttribute('href'));
    }
    // A script's src is code, not content that NodeSource should pass up to its ancestors.
    if (element.hasAttribute('src') && content.TagName !== 'script') {
      content.Source = absoluteUrl(element.getAttribute('src'));
    }

    if (content.TagName === 'input') {
      content.InputType = element.type;
      if (element.type === 'checkbox' || element.type === 'radio') {
        // The same form that CrawlerAction types into a check box: "true" checks it.
        content.Checked = String(element.checked);
        content.InputValue = content.Checked;
      } else {
        content.InputValue = element.value;
      }
    } else if (content.TagName === 'textarea') {
      content.InputValue = element.value;
    } else if (content.TagName === 'select') {
      // One option a line, the selected ones marked with "*" (NodeContent.ExtractSelectedValue).
      content.InputValue = Array.prototype.map.call(element.options, function (option) {
        return (option.selected ? '*' : '') + collapse(option.text);
      }).join('\n');
    }

    var style = window.getComputedStyle(element);
    if (style.display === 'none' || style.visibility === 'hidden' || style.visibility === 'collapse') {
      content.IsHidden = true;
    }
    if (style.display !== 'none' && style.display !== 'contents' && style.display.indexOf('inline') !== 0) {
      content.IsBlock = true;
    }
    return content;
  }

  // Every element child is kept, so a child's place among its same-tag siblings is the one
  // getPathTo and XPath count. Frames are not entered: WindowVisitor reads each frame on its own.
  function treeNode(element) {
    var node = elementContent(element);
    var children = [];
    var keepText = noTextTags.indexOf(node.TagName) < 0;
    for (var child = element.firstChild; child; child = child.nextSibling) {
      if (child.nodeType === Node.ELEMENT_NODE) {
        children.push(treeNode(child));
      } else if (child.nodeType === Node.TEXT_NODE && keepText) {
        var text = collapse(child.nodeValue);
        if (text) {
          children.push({ TagName: '#text', InnerText: text });
        }
      }
    }
    if (children.length > 0) {
      node.ChildNodes = children;
    }
    return node;
  }

  function getDocumentTreeJson() {
    try {
      return JSON.stringify(treeNode(document.documentElement));
    } catch (e) {
      return 'Error: ' + e.message;
    }
  }

  function getElementAttributesJson(element) {
    try {
      return JSON.stringify(elementContent(element));
    } catch (e) {
      return 'Error: ' + e.message;
    }
  }

  // XcPath of an element in its own document, e.g. "/html/body/div[2]": each step is the tag and,
  // past the first, the one-based place among same-tag siblings.
  function getPathTo(element) {
    var path = '';
    for (var current = element; current && current.nodeType === Node.ELEMENT_NODE; current = current.parentNode) {
      var tag = tagOf(current);
      var index = 1;
      for (var sibling = current.previousElementSibling; sibling; sibling = sibling.previousElementSibling) {
        if (tagOf(sibling) === tag) {
          index++;
        }
      }
      path = '/' + tag + (index > 1 ? '[' + index + ']' : '') + path;
    }
    return path;
  }

  // Wraps each non-blank text that shares its parent with elements, so that it can be selected
  // and given a path of its own. Wrapped text has no element siblings, so a second run changes
  // nothing.
  function decorateDocumentText() {
    var texts = [];
    var walker = document.createTreeWalker(document.documentElement, NodeFilter.SHOW_TEXT);
    while (walker.nextNode()) {
      var text = walker.currentNode;
      var parent = text.parentNode;
      if (parent.namespaceURI === htmlNamespace && parent.firstElementChild && collapse(text.nodeValue)) {
        texts.push(text);
      }
    }
    texts.forEach(function (text) {
      var wrapper = document.createElement(textTag);
      text.parentNode.replaceChild(wrapper, text);
      wrapper.appendChild(text);
    });
  }

  function showSelection(element) {
    hideSelection();
    var style = element.getAttribute('style');
    selection = { element: element, style: style };
    // Set through the attribute, not element.style: Chromium may write back an emptied inline
    // style as style="" after the attribute is removed.
    element.setAttribute('style', (style ? style + ';' : '') + 'outline: ' + selectionOutline);
  }

  function hideSelection() {
    if (selection) {
      if (selection.style === null) {
        selection.element.removeAttribute('style');
      } else {
        selection.element.setAttribute('style', selection.style);
      }
      selection = null;
    }
  }

  // The hovered element is outlined; a click is kept from the page and its path, behind the
  // frame path windowPath, goes to MouseListener's HttpCommandDispatcher on the port.
  function addListeners(port, windowPath) {
    removeListeners();
    listeners = {
      mouseover: function (event) {
        showSelection(event.target);
      },
      mouseout: hideSelection,
      click: function (event) {
        event.preventDefault();
        event.stopPropagation();
        var path = windowPath + getPathTo(event.target);
        fetch('http://localhost:' + port + '/?command=click&parameter=' + encodeURIComponent(path),
          { mode: 'no-cors', cache: 'no-store' }).catch(function () { });
      }
    };
    for (var type in listeners) {
      document.addEventListener(type, listeners[type], true);
    }
  }

  function removeListeners() {
    if (listeners) {
      for (var type in listeners) {
        document.removeEventListener(type, listeners[type], true);
      }
      listeners = null;
    }
    hideSelection();
  }

  return {
    getDocumentTreeJson: getDocumentTreeJson,
    getElementAttributesJson: getElementAttributesJson,
    getPathTo: getPathTo,
    decorateDocumentText: decorateDocumentText,
    addListeners: addListeners,
    removeListeners: removeListeners,
    hideSelection: hideSelection
  };
})();
