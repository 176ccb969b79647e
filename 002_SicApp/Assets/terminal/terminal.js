/*
 * The terminal page TerminalView hosts in WebView2. xterm.js renders what the pseudo console
 * writes ("output" messages, base64) and posts what the user does back to the app through
 * chrome.webview.postMessage: typed input, size, links, title, bell, notifications, clipboard
 * writes asked by the program (OSC 52), the context menu, shortcuts the app handles, drops and
 * search results. Pictures a program sends in the kitty graphics protocol arrive already parsed
 * ("kitty-image", "kitty-again", "kitty-delete") and are laid over the cells they cover.
 * window.sic holds the calls the app makes through ExecuteScriptAsync.
 */
'use strict';
(() => {
  const host = window.chrome && window.chrome.webview;
  const post = message => { if (host) host.postMessage(message); };
  // The app's palette, font and size come in the query, so the first paint is already the app's.
  const query = new URLSearchParams(location.search);
  const color = (name, fallback) => /^[0-9a-f]{6}$/i.test(query.get(name) || '') ? '#' + query.get(name) : fallback;
  const first = { background: color('bg', '#101216'), foreground: color('fg', '#ffffff') };
  document.body.style.background = first.background;
  let term, fit, search;
  const state = {
    neighbors: { left: false, right: false, up: false, down: false }, zooming: false, petImages: true, finding: false,
    pty: null, lastGesture: 0, programCopied: false, copyOnSelect: false, lastOutput: 0, activityPosted: 0, activityTimer: 0,
    decorations: { matchBackground: '#5a4a00', activeMatchBackground: '#009dc1', matchOverviewRuler: '#5a4a00', activeMatchColorOverviewRuler: '#009dc1' },
  };
  const images = new Map();   // kitty key -> { id, columns, rows, data, format, width, height }
  const placed = [];          // { id, element, marker, column, columns, rows }
  const missed = new Map();   // kitty key -> { marker, column } where a repeat was asked before its resend
  const layer = document.getElementById('images');

  try {
    term = new Terminal({
      allowProposedApi: true, scrollback: 10000, cursorStyle: 'bar', cursorInactiveStyle: 'outline',
      fontFamily: query.get('font') || 'Cascadia Mono, Consolas, monospace', fontSize: Number(query.get('size')) || 14,
      theme: first, linkHandler: { activate: (_, uri) => post({ type: 'link', uri }) },
    });
    fit = new FitAddon.FitAddon();
    search = new SearchAddon.SearchAddon();
    term.loadAddon(fit);
    term.loadAddon(search);
    term.loadAddon(new Unicode11Addon.Unicode11Addon());
    term.unicode.activeVersion = '11';
    term.loadAddon(new WebLinksAddon.WebLinksAddon((_, uri) => post({ type: 'link', uri })));
    term.open(document.getElementById('terminal'));
    fit.fit();
  } catch (error) {
    post({ type: 'renderer-error', message: String(error && error.message || error) });
    return;
  }

  const textarea = () => term.textarea;
  const screen = () => term.element.querySelector('.xterm-screen');
  const cellHeight = () => screen().clientHeight / term.rows;
  const cellWidth = () => screen().clientWidth / term.cols;
  const decode = base64 => Uint8Array.from(atob(base64), c => c.charCodeAt(0));
  const viewportLines = () => {
    const buffer = term.buffer.active;
    const lines = [];
    for (let row = 0; row < term.rows; row++) {
      const line = buffer.getLine(buffer.viewportY + row);
      lines.push(line ? line.translateToString(true) : '');
    }
    return lines;
  };
  const gesture = () => { state.lastGesture = Date.now(); };
  // How long ago the last output happened, at most once a second and once more when a burst ends.
  const postActivity = () => {
    state.activityTimer = 0;
    state.activityPosted = Date.now();
    post({ type: 'activity', age: state.activityPosted - state.lastOutput });
  };

  term.onData(data => post({ type: 'input', data }));
  term.onBinary(data => post({ type: 'input', data }));
  term.onResize(({ cols, rows }) => { post({ type: 'resize', columns: cols, rows }); layoutImages(); });
  term.onBell(() => post({ type: 'bell' }));
  term.onTitleChange(title => post({ type: 'title', title }));
  term.onScroll(() => layoutImages());
  term.onSelectionChange(() => {
    if (state.copyOnSelect && !state.finding && term.hasSelection()) post({ type: 'shortcut', name: 'copy', text: term.getSelection() });
  });
  search.onDidChangeResults(({ resultIndex, resultCount }) => post({ type: 'search-results', index: resultIndex, count: resultCount }));

  // A program's own status: OSC 9;5 carries its key=value tokens.
  term.parser.registerOscHandler(9, body => { if (body.startsWith('5;')) post({ type: 'program-status', body: body.slice(2) }); return true; });
  // OSC 52: the program writes the clipboard. Reads ("?") are never answered.
  term.parser.registerOscHandler(52, data => {
    const payload = data.slice(data.indexOf(';') + 1);
    if (!payload || payload === '?') return true;
    let text;
    try { text = new TextDecoder().decode(decode(payload)); } catch { return true; }
    const message = { type: 'program-copy', text, sinceGesture: state.lastGesture ? Date.now() - state.lastGesture : -1 };
    // The app drops a message over 1 MiB of JSON, so a copy that large is refused here.
    if (JSON.stringify(message).length > 1024 * 1024) { post({ type: 'program-copy-refused', length: text.length }); return true; }
    state.programCopied = true;
    post(message);
    return true;
  });

  // Keys the app owns go to it as shortcuts; everything else is the terminal's.
  term.attachCustomKeyEventHandler(event => {
    if (event.type !== 'keydown') return true;
    gesture();
    const ctrl = event.ctrlKey, shift = event.shiftKey, alt = event.altKey, key = event.key.toLowerCase(), code = event.code || '';
    let name = null, text;
    if (ctrl && shift && key === 'c' || ctrl && !shift && key === 'c' && term.hasSelection()) { name = 'copy'; text = term.getSelection(); }
    else if (ctrl && shift && key === 'v') name = 'paste';
    else if (ctrl && !shift && key === 'v') name = 'paste-or-key';
    else if (ctrl && shift && key === 'f') name = 'find';
    else if (ctrl && shift && key === 't') name = 'new-tab';
    else if (ctrl && shift && key === 'w') name = 'close-pane';
    else if (ctrl && shift && key === 'd') name = 'split';
    else if (ctrl && shift && key === 'z') name = 'zoom';
    else if (ctrl && shift && key === 'j') name = 'next-wanted';
    else if (ctrl && key === 'tab') name = shift ? 'previous-tab' : 'next-tab';
    else if (ctrl && shift && key === 'e') name = 'open-folder';
    else if (!ctrl && !alt && !shift && key === 'f2') name = 'rename';
    else if (alt && shift && (code === 'Equal' || code === 'NumpadAdd')) name = 'split-right';
    else if (alt && shift && (code === 'Minus' || code === 'NumpadSubtract')) name = 'split-down';
    else if (ctrl && key === 'f4') name = 'close-tab';
    else if (ctrl && !shift && !alt && /^Digit[1-9]$/.test(code)) name = 'tab-' + code.slice(5);
    if (!name) return true;
    event.preventDefault();
    post(text === undefined ? { type: 'shortcut', name } : { type: 'shortcut', name, text });
    return false;
  });
  // The app reads the clipboard itself, so the page's own paste only asks it to.
  document.addEventListener('paste', event => {
    event.preventDefault();
    event.stopPropagation();
    post({ type: 'shortcut', name: 'paste' });
  }, true);
  window.addEventListener('mousedown', gesture, true);
  document.addEventListener('contextmenu', event => {
    event.preventDefault();
    post({
      type: 'contextmenu', x: event.clientX, y: event.clientY, hasSelection: term.hasSelection(),
      mouseReporting: term.modes.mouseTrackingMode !== 'none', programCopied: state.programCopied,
    });
  });
  document.addEventListener('dragover', event => event.preventDefault());
  document.addEventListener('drop', event => {
    event.preventDefault();
    document.body.classList.remove('drop-outline');
    const files = event.dataTransfer && event.dataTransfer.files;
    if (files && files.length > 0 && host && host.postMessageWithAdditionalObjects) host.postMessageWithAdditionalObjects({ type: 'drop' }, files);
    else post({ type: 'drop', text: event.dataTransfer ? event.dataTransfer.getData('text/plain') : '' });
  });
  window.addEventListener('resize', () => { if (!state.zooming) fit.fit(); });

  // ---- Pictures ----

  // A PNG as it is; raw pixels (f=24 RGB, f=32 RGBA) drawn on a canvas of the picture's size.
  function picture(entry) {
    if (entry.format === 100 || !(entry.width > 0 && entry.height > 0)) {
      const element = document.createElement('img');
      element.src = 'data:image/png;base64,' + entry.data;
      return element;
    }
    const bytes = decode(entry.data), step = entry.format === 24 ? 3 : 4;
    const pixels = new ImageData(entry.width, entry.height);
    for (let index = 0; index < entry.width * entry.height && index * step + step - 1 < bytes.length; index++) {
      pixels.data.set(bytes.subarray(index * step, index * step + 3), index * 4);
      pixels.data[index * 4 + 3] = step === 4 ? bytes[index * step + 3] : 255;
    }
    const element = document.createElement('canvas');
    element.width = entry.width;
    element.height = entry.height;
    element.getContext('2d').putImageData(pixels, 0, 0);
    return element;
  }

  // Runs once everything written before it has been parsed, so the cursor is where the picture was sent.
  const afterWrites = action => term.write('', action);
  const cellsOf = entry => ({
    columns: entry.columns || (entry.width > 0 ? Math.ceil(entry.width / cellWidth()) : 0),
    rows: entry.rows || (entry.height > 0 ? Math.ceil(entry.height / cellHeight()) : 0),
  });
  // Moves the cursor past a picture's last cell, in line with the text around it, as the protocol does.
  const passPicture = entry => {
    const { columns, rows } = cellsOf(entry);
    if (state.petImages && rows > 0) term.write('\n'.repeat(rows - 1) + (columns > 0 ? '\x1b[' + columns + 'C' : ''));
  };

  // The picture at the place given, or at the cursor.
  function place(entry, at) {
    if (!state.petImages) return;
    const element = picture(entry);
    layer.appendChild(element);
    placed.push({ id: entry.id, element, marker: at ? at.marker : term.registerMarker(0), column: at ? at.column : term.buffer.active.cursorX, ...cellsOf(entry) });
    layoutImages();
  }

  function remove(id) {
    for (let index = placed.length - 1; index >= 0; index--) {
      if (id && placed[index].id !== id) continue;
      placed[index].element.remove();
      if (placed[index].marker) placed[index].marker.dispose();
      placed.splice(index, 1);
    }
  }

  function layoutImages() {
    const origin = screen().getBoundingClientRect();
    const top = term.buffer.active.viewportY;
    for (const item of placed) {
      if (!item.marker || item.marker.isDisposed) { item.element.style.display = 'none'; continue; }
      const style = item.element.style;
      style.display = '';
      style.left = origin.left + item.column * cellWidth() + 'px';
      style.top = origin.top + (item.marker.line - top) * cellHeight() + 'px';
      if (item.columns > 0) style.width = item.columns * cellWidth() + 'px';
      if (item.rows > 0) style.height = item.rows * cellHeight() + 'px';
    }
  }

  // ---- Messages from the app ----

  if (host) host.addEventListener('message', event => {
    const message = event.data;
    switch (message && message.type) {
      case 'output': {
        const bytes = decode(message.data);
        term.write(bytes, layoutImages);
        state.lastOutput = Date.now();
        if (!state.activityTimer) state.activityTimer = setTimeout(postActivity, Math.max(0, 1000 - (state.lastOutput - state.activityPosted)));
        break;
      }
      case 'pty':
        state.pty = { backend: 'conpty', buildNumber: message.buildNumber };
        term.options.windowsPty = state.pty;
        break;
      case 'pet-images':
        state.petImages = !!message.on;
        if (!state.petImages) { images.clear(); remove(); }
        break;
      case 'zooming':
        state.zooming = !!message.on;
        if (!state.zooming) fit.fit();
        break;
      case 'neighbors':
        state.neighbors = { left: !!message.left, right: !!message.right, up: !!message.up, down: !!message.down };
        break;
      case 'kitty-image': {
        const entry = {
          id: message.id, columns: message.columns, rows: message.rows, data: message.data,
          format: message.format, width: message.width, height: message.height,
        };
        images.set(message.key, entry);
        afterWrites(() => {
          const at = message.resend ? missed.get(message.key) : undefined;
          missed.delete(message.key);
          place(entry, at);
        });
        if (!message.resend) passPicture(entry);
        break;
      }
      case 'kitty-again': {
        const entry = images.get(message.key);
        afterWrites(() => {
          if (entry) place({ ...entry, id: message.id });
          else {
            missed.set(message.key, { marker: term.registerMarker(0), column: term.buffer.active.cursorX });
            post({ type: 'kitty-miss', key: message.key });
          }
        });
        if (entry) passPicture(entry);
        break;
      }
      case 'kitty-delete':
        afterWrites(() => remove(message.id));
        break;
    }
  });

  // ---- Calls from the app ----

  // The first place the text is on screen, in cells: a wide character takes two.
  const firstMatch = text => {
    const buffer = term.buffer.active;
    for (let row = 0; row < term.rows; row++) {
      const line = buffer.getLine(buffer.viewportY + row);
      let chars = '';
      const cells = [];
      for (let x = 0; line && x < line.length; x++) {
        const cell = line.getCell(x);
        if (!cell || cell.getWidth() === 0) continue;
        const glyph = cell.getChars() || ' ';
        for (let unit = 0; unit < glyph.length; unit++) cells.push(x);
        chars += glyph;
      }
      const index = chars.indexOf(text);
      if (index < 0 || text.length === 0) continue;
      const last = cells[index + text.length - 1];
      return { row, column: cells[index], length: last + line.getCell(last).getWidth() - cells[index] };
    }
    return null;
  };
  // Key codes of the keys a check presses, which xterm reads from a key event.
  const keyCodes = { Enter: 13, Tab: 9, Escape: 27, Backspace: 8, ArrowLeft: 37, ArrowUp: 38, ArrowRight: 39, ArrowDown: 40, F2: 113, F4: 115 };
  // Whether the first font of a family list is on the machine: text set in it measures otherwise than in the fallbacks.
  const fontAvailable = family => {
    const name = family.split(',')[0].trim().replace(/^["']|["']$/g, '');
    const context = document.createElement('canvas').getContext('2d');
    return ['monospace', 'serif'].some(fallback => {
      context.font = '72px ' + fallback;
      const plain = context.measureText('mmmmmmmmmmlli10O@').width;
      context.font = `72px "${name}", ${fallback}`;
      return context.measureText('mmmmmmmmmmlli10O@').width !== plain;
    });
  };

  window.sic = {
    setAppearance(appearance) {
      term.options.theme = appearance.theme;
      term.options.fontFamily = appearance.fontFamily;
      term.options.fontSize = appearance.fontSize;
      term.options.cursorStyle = appearance.cursorStyle;
      term.options.cursorBlink = appearance.cursorBlink;
      term.options.scrollback = appearance.scrollback;
      state.copyOnSelect = !!appearance.copyOnSelect;
      state.petImages = !!appearance.petImages;
      if (!state.petImages) { images.clear(); remove(); }
      state.decorations = {
        matchBackground: appearance.searchMatch, activeMatchBackground: appearance.searchActive,
        matchOverviewRuler: appearance.searchMatch, activeMatchColorOverviewRuler: appearance.searchActive,
      };
      document.body.style.background = appearance.theme && appearance.theme.background || '';
      document.body.style.setProperty('--accent', appearance.accent);
      if (!state.zooming) fit.fit();
    },
    appearance: () => ({ background: term.options.theme.background || '', foreground: term.options.theme.foreground || '' }),
    options: () => ({
      cursorStyle: term.options.cursorStyle, cursorInactiveStyle: term.options.cursorInactiveStyle,
      cursorBlink: term.options.cursorBlink, scrollback: term.options.scrollback, copyOnSelect: state.copyOnSelect,
    }),
    cursor() {
      const cursor = term.element.querySelector('.xterm-cursor');
      return {
        focused: document.activeElement === textarea(), classes: cursor ? cursor.className : '',
        animation: cursor ? getComputedStyle(cursor).animationName : '',
        reducedMotion: matchMedia('(prefers-reduced-motion: reduce)').matches,
      };
    },
    render: text => new Promise(resolve => term.write(text, resolve)),
    /** Selects the first text on screen as a user's drag would, and lets go: copy-on-select copies it. */
    selectAndRelease(text) {
      const found = firstMatch(text);
      if (!found) return '';
      term.select(found.column, term.buffer.active.viewportY + found.row, found.length);
      return term.getSelection();
    },
    programCopied: () => state.programCopied,
    forgetGesture() { state.lastGesture = 0; },
    /** A paste event as the browser would raise it; true when the page took it over. */
    pasteEvent(text) {
      const data = new DataTransfer();
      data.setData('text/plain', text);
      return !textarea().dispatchEvent(new ClipboardEvent('paste', { clipboardData: data, bubbles: true, cancelable: true }));
    },
    lineHeight: () => cellHeight(),
    font() {
      const family = term.options.fontFamily;
      return { family, loaded: fontAvailable(family), cellWidth: cellWidth() };
    },
    input(text) { term.input(text, true); },
    /** A key pressed in the terminal; true when the page or xterm handled it. */
    key(key, modifiers) {
      const event = new KeyboardEvent('keydown', { key, ...modifiers, bubbles: true, cancelable: true });
      const keyCode = keyCodes[key] || (key.length === 1 ? key.toUpperCase().charCodeAt(0) : 0);
      Object.defineProperty(event, 'keyCode', { get: () => keyCode });
      return !textarea().dispatchEvent(event);
    },
    neighbors: () => state.neighbors,
    outlineDrop(on) { document.body.classList.toggle('drop-outline', !!on); },
    paste(text) { term.paste(text); },
    /** Drops text on the page as a drag would: whether a drop was sent, and the outline before and after. */
    drop(text) {
      const outlined = document.body.classList.contains('drop-outline');
      const outline = getComputedStyle(document.body).outlineStyle;
      const data = new DataTransfer();
      data.setData('text/plain', text);
      const accepted = !document.body.dispatchEvent(new DragEvent('drop', { dataTransfer: data, bubbles: true, cancelable: true }));
      return { accepted, outlined, outline, cleared: !document.body.classList.contains('drop-outline') };
    },
    selection: () => term.getSelection(),
    clear() { term.clear(); remove(); },
    find(text, { backward, incremental }) {
      const options = { incremental, decorations: state.decorations };
      // The match the search selects is not the user's selection, so it is not copied.
      state.finding = true;
      try { return backward ? search.findPrevious(text, options) : search.findNext(text, options); }
      finally { state.finding = false; }
    },
    clearFind() { search.clearDecorations(); term.clearSelection(); },
    screenText: () => viewportLines().join('\n').replace(/\s+$/, ''),
    columnOf: text => { const found = firstMatch(text); return found ? found.column : -1; },
    rowOf: text => { const found = firstMatch(text); return found ? found.row : -1; },
    petImages: () => ({ on: state.petImages, cached: images.size, shown: placed.map(item => item.id) }),
    windowsPty: () => state.pty || {},
    dimensions: () => ({ columns: term.cols, rows: term.rows }),
    focus() { term.focus(); },
  };

  post({ type: 'ready', columns: term.cols, rows: term.rows });
})();
