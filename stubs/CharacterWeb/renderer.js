// STAND-IN for the character renderer page (a 3D VRM renderer, an outside program that is not in
// this repository). It is NOT that renderer: it draws a flat placeholder figure with the model's
// name and speaks the bridge protocol that CharacterRendererSession (src/CharacterRenderer) expects:
//   in:  window.taldevanRenderer.dispatch(jsonText) -> Promise, called through InvokeScript
//   out: JSON text through the web view's message channel (WebMessageReceived)
// Files it is given are really fetched and read (binary glTF header and JSON chunk), so load and
// motion results reflect the files; nothing is animated in 3D. Plain JS, no dependencies.
(() => {
  'use strict';

  const FIGURE_METERS = 1.6; // height in metres that the placeholder figure stands for
  const canvas = document.getElementById('stage');
  const ctx = canvas.getContext('2d');
  const overlay = document.getElementById('overlay');

  const s = {
    target: '', endpointToken: '',
    model: null, load: null, motion: null, presentation: null,
    stage: { anchor: 'center', floorInsetPx: 0, showGuide: false, projectionRevision: null },
    viewportRevision: 0, visualRevision: 0, windowRevision: 0,
    displayScale: 1, interaction: 'clickThrough', expression: '', lip: null, lipTracks: new Map(),
    overlay: null, drag: null, dragSessionId: 0, pointer: null, pointerHitRevision: 0, pointerHit: null,
    errors: 0, rejections: 0, afterFrame: [],
  };

  // ---- outgoing messages ------------------------------------------------------------------
  // Avalonia's web view injects invokeCSharpAction; WebView2's own channel is the fallback.
  // Messages wait in the outbox until a channel exists, so "ready" is never lost.
  const outbox = [];
  let drainTimer = 0;
  function channel() {
    if (typeof window.invokeCSharpAction === 'function') return (m) => window.invokeCSharpAction(m);
    const wv = window.chrome && window.chrome.webview;
    if (wv && typeof wv.postMessage === 'function') return (m) => wv.postMessage(m);
    return null;
  }
  function drain() {
    const send = channel();
    if (!send) { if (!drainTimer) drainTimer = setTimeout(() => { drainTimer = 0; drain(); }, 100); return; }
    while (outbox.length) send(outbox.shift());
  }
  function post(message) { outbox.push(JSON.stringify(message)); drain(); }
  const withToken = (message) => Object.assign(message, { rendererEndpointToken: s.endpointToken });
  const status = (message) => post({ type: 'status', message });

  // ---- geometry of the placeholder ----------------------------------------------------------
  function layout(w, h) {
    const inset = Math.min(Math.max(Number(s.stage.floorInsetPx) || 0, 0), h * 0.4);
    const height = Math.max(h * 0.7 * s.displayScale, 1);
    const worldZero = s.stage.anchor === 'bottom' ? h - inset : (h + height) / 2;
    const pxPerMeter = height / FIGURE_METERS;
    const offset = s.motion && s.motion.playing ? s.motion.offset : 0;
    const bottom = worldZero + offset * pxPerMeter;
    return { inset, height, worldZero, pxPerMeter, offset, bottom, top: bottom - height, cx: w / 2 };
  }

  function visible() {
    return s.model && !(s.target === 'preview' && s.presentation && !s.presentation.committed);
  }

  function drawScene(c, w, h, now) {
    c.clearRect(0, 0, w, h);
    const g = layout(w, h);
    if (s.stage.showGuide) { c.strokeStyle = '#3a8'; c.beginPath(); c.moveTo(0, g.worldZero); c.lineTo(w, g.worldZero); c.stroke(); }
    if (!visible()) return g;
    const sway = s.motion && s.motion.playing ? Math.sin(now / 400) * g.height * 0.05 : 0;
    const x = g.cx + sway, head = g.height * 0.13, bodyTop = g.top + head * 2.1, bodyW = g.height * 0.28;
    c.fillStyle = s.model.color;
    c.beginPath(); c.arc(x, g.top + head, head, 0, Math.PI * 2); c.fill();
    c.beginPath();
    if (c.roundRect) c.roundRect(x - bodyW / 2, bodyTop, bodyW, g.bottom - bodyTop, bodyW / 3); else c.rect(x - bodyW / 2, bodyTop, bodyW, g.bottom - bodyTop);
    c.fill();
    const open = s.lip ? lipLevel(now) : 0; // mouth follows the lip-sync track volume
    c.fillStyle = '#fff';
    c.beginPath(); c.ellipse(x, g.top + head * 1.35, head * 0.3, head * (0.05 + 0.3 * open), 0, 0, Math.PI * 2); c.fill();
    c.font = `${Math.max(12, Math.round(head * 0.5))}px sans-serif`; c.textAlign = 'center';
    c.fillStyle = '#222'; c.strokeStyle = '#fff'; c.lineWidth = 3;
    const label = s.model.name + (s.expression ? ` (${s.expression})` : '');
    c.strokeText(label, x, bodyTop + head); c.fillText(label, x, bodyTop + head);
    return g;
  }

  // ---- frame loop and health ----------------------------------------------------------------
  const health = { frames: 0, maxMs: 0, slow: 0, last: 0, since: performance.now() };
  function frame(now) {
    const dpr = window.devicePixelRatio || 1, w = window.innerWidth, h = window.innerHeight;
    if (canvas.width !== Math.round(w * dpr) || canvas.height !== Math.round(h * dpr)) {
      canvas.width = Math.round(w * dpr); canvas.height = Math.round(h * dpr);
    }
    ctx.setTransform(dpr, 0, 0, dpr, 0, 0);
    drawScene(ctx, w, h, now);
    if (health.last) { const dt = now - health.last; health.maxMs = Math.max(health.maxMs, dt); if (dt > 50) health.slow++; }
    health.last = now; health.frames++;
    const done = s.afterFrame.splice(0);
    for (const fn of done) { try { fn(); } catch (e) { reportError(e); } }
    requestAnimationFrame(frame);
  }
  const afterFrame = (fn) => s.afterFrame.push(fn);

  const HEALTH_MS = 5000;
  setInterval(() => {
    const now = performance.now(), secs = (now - health.since) / 1000;
    post({ type: 'rendererHealth', intervalMs: HEALTH_MS, framesPerSecond: secs > 0 ? health.frames / secs : 0,
      maxFrameTimeMs: health.maxMs, slowFrameCount: health.slow, webglContextLost: false, webglContextLossCount: 0,
      javascriptErrorCount: s.errors, unhandledRejectionCount: s.rejections });
    health.frames = 0; health.maxMs = 0; health.since = now;
  }, HEALTH_MS);
  function reportError(e) { s.errors++; post({ type: 'error', message: 'Stand-in renderer: ' + (e && e.message || e) }); }
  window.addEventListener('error', () => { s.errors++; });
  window.addEventListener('unhandledrejection', () => { s.rejections++; });

  // ---- reports tied to the page's geometry ---------------------------------------------------
  function reportStage() {
    if (s.stage.projectionRevision == null) return;
    const h = window.innerHeight, g = layout(window.innerWidth, h);
    post({ type: 'stageGroundingState', projectionRevision: s.stage.projectionRevision,
      viewportRevision: s.viewportRevision, canvasHeightCssPx: h, effectiveFloorInsetPx: g.inset });
  }
  function reportVisualTop() {
    reportPointerHit(false);
    if (s.target !== 'desktop' || !s.endpointToken) return;
    const w = window.innerWidth, h = window.innerHeight, g = layout(w, h), active = !!visible() && w > 0 && h > 0;
    post(withToken({ type: 'characterVisualTop', active, visualRevision: ++s.visualRevision,
      topCssY: Math.min(Math.max(g.top, 0), h), viewportWidthCssPx: w, viewportHeightCssPx: h }));
  }
  function reportMotionWindow() {
    if (s.target !== 'desktop' || !s.endpointToken) return;
    const m = s.motion, h = window.innerHeight, g = layout(window.innerWidth, h);
    const active = !!(m && m.playing && s.model) && g.bottom >= 0 && g.bottom <= h;
    post(withToken({ type: 'motionWindowPresentation', presentationRevision: ++s.windowRevision, active,
      requestId: m ? m.id : '', groundingOffsetMeters: g.offset, worldZeroCssY: Math.max(g.worldZero, 0),
      cssPixelsPerMeter: g.pxPerMeter, viewportHeightCssPx: h, devicePixelRatio: window.devicePixelRatio || 1 }));
  }
  window.addEventListener('resize', () => {
    s.viewportRevision++; reportStage(); reportVisualTop();
    if (s.motion && s.motion.playing) reportMotionWindow();
  });

  // ---- binary glTF (VRM, VRMA) -----------------------------------------------------------------
  async function fetchGlb(url, signal, onProgress) {
    const res = await fetch(url, { signal });
    if (!res.ok) throw new Error(`HTTP ${res.status}`);
    const total = Number(res.headers.get('Content-Length')) || 0, parts = [];
    let received = 0;
    const reader = res.body.getReader();
    for (;;) {
      const { done, value } = await reader.read();
      if (done) break;
      parts.push(value); received += value.length;
      if (onProgress) onProgress(received, total);
    }
    const bytes = new Uint8Array(received);
    let at = 0;
    for (const p of parts) { bytes.set(p, at); at += p.length; }
    const view = new DataView(bytes.buffer);
    if (bytes.length < 20 || view.getUint32(0, true) !== 0x46546c67) throw new Error('not a binary glTF file');
    const length = view.getUint32(12, true);
    if (view.getUint32(16, true) !== 0x4e4f534a || 20 + length > bytes.length) throw new Error('no glTF JSON chunk');
    return { bytes: received, json: JSON.parse(new TextDecoder().decode(bytes.subarray(20, 20 + length))) };
  }

  function describeVrm(json, fileName) {
    const ext = json.extensions || {}, v1 = ext.VRMC_vrm, v0 = ext.VRM;
    if (!v1 && !v0) throw new Error('the glTF file has no VRM extension');
    const expressions = [];
    if (v1) {
      for (const [group, isCustom] of [['preset', false], ['custom', true]]) {
        for (const [name, e] of Object.entries((v1.expressions && v1.expressions[group]) || {})) {
          expressions.push({ name, preset: isCustom ? 'custom' : name, isCustom, isBinary: !!e.isBinary,
            overrideBlink: e.overrideBlink || 'none', blendShapeBindings: [] });
        }
      }
    } else {
      for (const e of (v0.blendShapeMaster && v0.blendShapeMaster.blendShapeGroups) || []) {
        const custom = !e.presetName || e.presetName === 'unknown';
        expressions.push({ name: e.name || e.presetName, preset: custom ? 'custom' : e.presetName, isCustom: custom,
          isBinary: !!e.isBinary, overrideBlink: 'none', blendShapeBindings: [] });
      }
    }
    // Blend shapes by glTF mesh name and morph target index (the stand-in's choice of path).
    const blendShapes = [];
    for (const mesh of json.meshes || []) {
      const names = (mesh.extras && mesh.extras.targetNames)
        || (mesh.primitives && mesh.primitives[0] && mesh.primitives[0].extras && mesh.primitives[0].extras.targetNames) || [];
      names.forEach((name, index) => blendShapes.push({ relativePath: mesh.name || '', name, index, aliases: [] }));
    }
    const name = (v1 && v1.meta && v1.meta.name) || (v0 && v0.meta && v0.meta.title) || fileName;
    let hash = 0;
    for (const ch of name) hash = (hash * 31 + ch.charCodeAt(0)) | 0;
    return { name, expressions, blendShapes, color: `hsl(${Math.abs(hash) % 360} 55% 55%)` };
  }

  function animationSeconds(json) {
    let seconds = 0;
    for (const a of json.animations || []) {
      for (const sampler of a.samplers || []) {
        const acc = json.accessors && json.accessors[sampler.input];
        if (acc && acc.max && Number.isFinite(acc.max[0])) seconds = Math.max(seconds, acc.max[0]);
      }
    }
    return seconds;
  }

  // ---- model loading ------------------------------------------------------------------------------
  function loadState(load, state, message, extra) {
    post(Object.assign({ type: 'vrmLoadState', requestId: load.id, fileName: load.fileName, state, message: message || '' }, extra));
  }
  function cancelLoad(load, why) {
    load.abort.abort(); if (s.load === load) s.load = null;
    loadState(load, 'failed', why);
  }
  function loadVrm(m) {
    if (s.load) cancelLoad(s.load, 'Superseded by a newer load.');
    const load = { id: String(m.requestId || ''), fileName: String(m.fileName || ''), abort: new AbortController() };
    s.load = load;
    let lastProgress = 0;
    load.done = (async () => {
      try {
        if (!m.assetUrl) throw new Error('loadVrm carries no assetUrl');
        loadState(load, 'receiving', 'Receiving model.', { bytesReceived: 0, totalBytes: 0 });
        const glb = await fetchGlb(m.assetUrl, load.abort.signal, (received, total) => {
          const now = performance.now();
          if (now - lastProgress > 250) { lastProgress = now; loadState(load, 'receiving', '', { bytesReceived: received, totalBytes: total }); }
        });
        if (s.load !== load) return;
        loadState(load, 'loading', 'Reading model.', { bytesReceived: glb.bytes, totalBytes: glb.bytes });
        const model = describeVrm(glb.json, load.fileName);
        s.model = model; s.load = null; s.expression = '';
        loadState(load, 'loaded', `Loaded ${model.name}.`, { bytesReceived: glb.bytes, totalBytes: glb.bytes });
        post({ type: 'expressionCatalog', requestId: load.id, fileName: load.fileName,
          expressions: model.expressions, blendShapes: model.blendShapes });
        afterFrame(() => { post({ type: 'characterPresented', requestId: load.id }); reportVisualTop(); });
      } catch (e) {
        if (s.load !== load) return; // canceled or superseded: already reported
        s.load = null;
        loadState(load, 'failed', `Model could not be loaded: ${e.message}`);
      }
    })();
  }

  // ---- motion -------------------------------------------------------------------------------------
  function motionState(mo, state, message, failureReason) {
    const m = mo.m;
    post({ type: 'motionPlaybackState', requestId: mo.id, state, motionId: m.motionId || '', displayName: m.displayName || '',
      motionKey: m.motionKey || '', message: message || '', failureReason: failureReason || '' });
  }
  function endMotion(mo, state, message, failureReason) {
    clearTimeout(mo.timer); mo.abort.abort();
    const wasPlaying = mo.playing;
    mo.playing = false;
    if (s.motion === mo) s.motion = null;
    motionState(mo, state, message, failureReason);
    if (wasPlaying) reportMotionWindow();
  }
  async function playMotion(m) {
    const mo = { id: String(m.playbackId || ''), m, issuance: m.normalMotionIssuanceRevision || null,
      offset: Number(m.groundingOffsetMeters) || 0, abort: new AbortController(), timer: 0, playing: false, fenced: false };
    if (!mo.id || !m.path) return endMotion(mo, 'failed', 'playMotion needs playbackId and path.', 'invalidPayload');
    if (s.motion) endMotion(s.motion, 'canceled', `Replaced by ${mo.id}.`);
    s.motion = mo;
    motionState(mo, 'loading', 'Loading motion.');
    if (s.load) await s.load.done;
    if (s.motion !== mo) return;
    if (!s.model) return endMotion(mo, 'failed', 'No character model is loaded.', 'modelUnavailable');
    let seconds;
    try { seconds = animationSeconds((await fetchGlb(m.path, mo.abort.signal)).json); } catch (e) {
      if (s.motion === mo) endMotion(mo, 'failed', `Motion could not be read: ${e.message}`, 'assetFailed');
      return;
    }
    if (s.motion !== mo) return;
    if (!(seconds > 0)) return endMotion(mo, 'failed', 'The motion file has no animation.', 'assetFailed');
    mo.playing = true;
    motionState(mo, 'playing', `Playing ${m.displayName || mo.id}.`);
    reportMotionWindow();
    framePresented(mo);
    const speed = Number(m.speed) > 0 ? Number(m.speed) : 1;
    if (!m.loop) mo.timer = setTimeout(() => { if (s.motion === mo) endMotion(mo, 'completed', 'Motion completed.'); }, seconds * 1000 / speed);
  }

  // Preview frame receipt: the first frame of a fenced (issuance-carrying) motion drawn under a
  // committed presentation.
  function framePresented(mo) {
    const p = s.presentation;
    if (s.target !== 'preview' || !p || !p.committed || !mo || !mo.playing || !mo.issuance || mo.fenced || mo.presentedFor === p.id) return;
    mo.presentedFor = p.id;
    afterFrame(() => {
      if (s.presentation !== p || s.motion !== mo || !mo.playing) return;
      post(withToken({ type: 'previewFramePresented', presentationId: p.id, playbackId: mo.id, normalMotionIssuanceRevision: mo.issuance }));
    });
  }

  // ---- preview capture ----------------------------------------------------------------------------
  async function capturePreview(m) {
    try {
      const c = document.createElement('canvas');
      c.width = m.width > 0 ? m.width : 512; c.height = m.height > 0 ? m.height : 512;
      drawScene(c.getContext('2d'), c.width, c.height, performance.now());
      const blob = await new Promise((resolve) => c.toBlob(resolve, 'image/png'));
      if (!blob) throw new Error('the canvas gave no image');
      const res = await fetch(m.outputPath, { method: 'PUT', body: blob, headers: { 'Content-Type': 'image/png' } });
      if (!res.ok) throw new Error(`upload answered HTTP ${res.status}`);
      post({ type: 'captureState', requestId: m.captureId || '', state: 'completed', message: 'Preview image captured.' });
    } catch (e) {
      post({ type: 'captureState', requestId: m.captureId || '', state: 'failed', message: `Capture failed: ${e.message}` });
    }
  }

  // ---- lip sync (mouth opening from the track's float32 volume samples) ----------------------------
  function lipLevel(now) {
    const l = s.lip, i = Math.floor((now - l.start) / 1000 * l.fps);
    if (i < 0) return 0;
    if (i >= l.volumes.length) { s.lip = null; return 0; }
    return Math.min(1, Math.max(0, l.volumes[i] * 4));
  }
  function decodeVolumes(base64) {
    const bin = atob(base64 || ''), bytes = new Uint8Array(bin.length);
    for (let i = 0; i < bin.length; i++) bytes[i] = bin.charCodeAt(i);
    return new Float32Array(bytes.buffer, 0, Math.floor(bytes.length / 4));
  }

  // ---- wizard overlay -----------------------------------------------------------------------------
  function overlayEvent(type, extra) { if (s.overlay) post(Object.assign({ type, overlayEventToken: s.overlay.overlayEventToken }, extra)); }
  function renderOverlay() {
    const o = s.overlay;
    overlay.style.display = o && o.visible ? 'block' : 'none';
    if (!o || !o.visible) return;
    overlay.className = /dark/i.test(o.theme || '') ? 'dark' : '';
    overlay.replaceChildren();
    const add = (tag, props) => overlay.appendChild(Object.assign(document.createElement(tag), props));
    add('p', { textContent: o.screen || '' });
    const input = add('input', { value: o.name || '', disabled: !o.editable || !!o.completing, placeholder: 'Name' });
    input.addEventListener('change', () => overlayEvent('wizardOverlayNameChanged', { name: input.value }));
    if (o.birthGreeting) add('p', { textContent: o.birthGreeting });
    if (o.canComplete) add('button', { textContent: 'Create', disabled: !!o.completing }).onclick = () => overlayEvent('wizardOverlayCompleteRequested', { name: input.value });
    if (o.canFinish) add('button', { textContent: 'Details' }).onclick = () => overlayEvent('wizardOverlayEnterDetailsRequested', { name: input.value });
    if (o.canReplayGreeting) add('button', { textContent: 'Replay greeting' }).onclick = () => overlayEvent('wizardOverlayReplayGreetingRequested');
  }

  // ---- pointer input ------------------------------------------------------------------------------
  function onFigure(e) {
    if (!visible()) return false;
    const g = layout(window.innerWidth, window.innerHeight), halfW = g.height * 0.2;
    return e.clientY >= g.top && e.clientY <= g.bottom && Math.abs(e.clientX - g.cx) <= halfW;
  }
  // The host samples the global pointer (window-relative 0..1, top-left origin) and sends it with
  // setPointerState; each answer echoes the sample and frame revisions it was computed against.
  // After a layout change the same sample is answered again only when the hit changed.
  function reportPointerHit(always) {
    const p = s.pointer;
    if (!p || s.target !== 'desktop' || !s.endpointToken) return;
    const hit = p.inside && onFigure({ clientX: p.x * window.innerWidth, clientY: p.y * window.innerHeight });
    if (!always && hit === s.pointerHit) return;
    s.pointerHit = hit;
    post(withToken({ type: 'pointerHitState', hit, pointerHitRevision: ++s.pointerHitRevision,
      pointerSampleRevision: p.sample, frameRevision: p.frame }));
  }
  const screenPoint = (e) => ({ screenX: e.screenX, screenY: e.screenY, devicePixelRatio: window.devicePixelRatio || 1 });
  canvas.addEventListener('click', (e) => { if (onFigure(e) && !s.dragMoved && s.endpointToken) post(withToken({ type: 'characterClicked' })); });
  canvas.addEventListener('contextmenu', (e) => {
    e.preventDefault();
    if (onFigure(e) && s.endpointToken) post(withToken({ type: 'characterContextMenuRequested' }));
  });
  canvas.addEventListener('wheel', (e) => {
    const delta = e.deltaY * (e.deltaMode === 1 ? 40 : e.deltaMode === 2 ? 400 : 1);
    if (delta && onFigure(e) && s.endpointToken) { e.preventDefault(); post(withToken({ type: 'characterDisplayScaleRequested', delta })); }
  }, { passive: false });
  canvas.addEventListener('pointerdown', (e) => {
    s.dragMoved = false;
    if (e.button !== 0 || s.interaction !== 'moveArmed' || !onFigure(e) || !s.endpointToken) return;
    try { canvas.setPointerCapture(e.pointerId); } catch (err) { /* the drag still works without capture */ }
    s.drag = { id: ++s.dragSessionId, pointerId: e.pointerId };
    post(withToken({ type: 'pointerCaptureState', active: true, pointerCaptureSessionId: s.drag.id }));
    post(withToken(Object.assign({ type: 'dragState', active: true, dragSessionId: s.drag.id }, screenPoint(e))));
  });
  canvas.addEventListener('pointermove', (e) => {
    if (!s.drag || e.pointerId !== s.drag.pointerId) return;
    s.dragMoved = true;
    post(withToken(Object.assign({ type: 'dragDelta', dragSessionId: s.drag.id }, screenPoint(e))));
  });
  const endDrag = (e) => {
    if (!s.drag || e.pointerId !== s.drag.pointerId) return;
    post(withToken(Object.assign({ type: 'dragState', active: false, dragSessionId: s.drag.id }, screenPoint(e))));
    post(withToken({ type: 'pointerCaptureState', active: false, pointerCaptureSessionId: s.drag.id }));
    s.drag = null;
  };
  canvas.addEventListener('pointerup', endDrag);
  canvas.addEventListener('pointercancel', endDrag);

  // ---- commands -----------------------------------------------------------------------------------
  const ignored = () => {};
  const commands = {
    initialize(m) {
      s.target = String(m.target || ''); s.endpointToken = String(m.rendererEndpointToken || '');
      post(withToken({ type: 'status', message: `Stand-in renderer initialized for ${s.target}.` }));
      if (s.model) afterFrame(reportVisualTop);
    },
    setStageGrounding(m) {
      s.stage = { anchor: m.anchor === 'bottom' ? 'bottom' : 'center', floorInsetPx: Number(m.floorInsetPx) || 0,
        showGuide: !!m.showGuide, projectionRevision: Number.isInteger(m.projectionRevision) ? m.projectionRevision : null };
      reportStage(); reportVisualTop();
    },
    applyDisplaySettings(m) {
      const scale = Number(m.settings && m.settings.displayScale);
      s.displayScale = scale > 0 ? Math.min(Math.max(scale, 0.5), 2) : 1;
      reportVisualTop();
    },
    setInteractionMode(m) { s.interaction = m.mode === 'moveArmed' ? 'moveArmed' : 'clickThrough'; },
    setWizardOverlay(m) { s.overlay = m; renderOverlay(); },
    preparePreviewPresentation(m) {
      const p = { id: String(m.presentationId || ''), committed: false };
      s.presentation = p;
      afterFrame(() => { if (s.presentation === p) post(withToken({ type: 'previewPresentationPrepared', presentationId: p.id })); });
    },
    commitPreviewPresentation(m) {
      const p = s.presentation;
      if (!p || p.id !== m.presentationId) return status(`Commit for unknown presentation ${m.presentationId}.`);
      p.committed = true;
      if (s.motion && !m.allowCurrentMotion) s.motion.fenced = true;
      framePresented(s.motion);
    },
    setPreviewPresentationMotionFence(m) {
      if (s.presentation && s.presentation.id === m.presentationId && s.motion && s.motion.issuance !== m.normalMotionIssuanceRevision) s.motion.fenced = true;
    },
    loadVrm,
    cancelVrmLoad(m) { if (s.load && (!m.requestId || m.requestId === s.load.id)) cancelLoad(s.load, 'Load canceled.'); },
    playMotion,
    cancelMotion(m) { if (s.motion && (!m.playbackId || m.playbackId === s.motion.id)) endMotion(s.motion, 'canceled', 'Motion canceled.'); },
    setMotionGroundingOffset(m) {
      if (!s.motion || s.motion.id !== m.playbackId) return;
      s.motion.offset = Number(m.offsetMeters) || 0;
      if (s.motion.playing) reportMotionWindow();
    },
    capturePreview,
    playExpression(m) {
      const name = String(m.expressionName || '');
      const known = name === 'neutral' || (s.model && s.model.expressions.some((e) => e.name === name));
      if (known) s.expression = name === 'neutral' ? '' : name;
      post({ type: 'expressionPlaybackState', expressionName: name, state: known ? 'playing' : 'failed', weight: Number(m.weight) || 0,
        message: known ? '' : (s.model ? `The model has no expression ${name}.` : 'No character model is loaded.') });
    },
    previewExpression(m) { s.expression = (m.expression && (m.expression.customName || m.expression.preset)) || ''; },
    clearExpressionPreview() { s.expression = ''; },
    setLipSyncTrack(m) { s.lipTracks.set(m.speechId, { fps: Number(m.fps) || 60, volumes: decodeVolumes(m.rawVolumeBase64) }); },
    startLipSync(m) {
      const t = s.lipTracks.get(m.speechId);
      if (t) { s.lipTracks.delete(m.speechId); s.lip = Object.assign({ id: m.speechId, start: performance.now() + (Number(m.startDelayMs) || 0) }, t); }
    },
    stopLipSync(m) { if (s.lip && (!m.speechId || m.speechId === s.lip.id)) s.lip = null; },
    setPointerState(m) {
      if (!(m.pointerSampleRevision > 0)) return;
      s.pointer = { x: Number(m.x), y: Number(m.y), inside: !!m.inside, sample: m.pointerSampleRevision, frame: Number(m.frameRevision) || 0 };
      reportPointerHit(true);
    },
    // A left click the host saw while its window let clicks through: a click on the figure counts
    // as a click on the character.
    globalClick(m) {
      if (s.endpointToken && onFigure({ clientX: Number(m.x) * window.innerWidth, clientY: Number(m.y) * window.innerHeight })) {
        post(withToken({ type: 'characterClicked' }));
      }
    },
    // Accepted; the flat placeholder has nothing to show for them.
    setAutoBlink: ignored, setGazeDebug: ignored, setPettingSettings: ignored, setPettingCalibrationPreview: ignored,
    setExpressionOverrides: ignored, ackPreviewFramePresented: ignored,
  };

  window.taldevanRenderer = {
    async dispatch(payload) {
      let m;
      try { m = typeof payload === 'string' ? JSON.parse(payload) : payload; } catch (e) { return reportError(new Error(`unreadable command: ${e.message}`)); }
      const handler = m && commands[m.type];
      if (!handler) return status(`Stand-in renderer does not know command ${m && m.type}.`);
      try { await handler(m); } catch (e) { reportError(e); }
    },
  };

  requestAnimationFrame(frame);
  post({ type: 'ready', message: 'Stand-in character renderer ready.' });
})();
