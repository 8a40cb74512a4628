// The plugin script library. The app writes it into the plugins folder and every plugin page loads it
// ("../pluginlibrary.js"). A page reaches the app by navigating to obnoza:// URLs (CustomSchemeHandler);
// the app calls getBufferedData and the on...Response functions below (JavaScriptBridge).

var obnozaBuffer = {};
var obnozaWaiting = {};
var obnozaNextId = 1;

function obnozaSend(action, params) {
  var query = Object.keys(params || {})
    .filter(function (name) { return params[name] !== undefined && params[name] !== null; })
    .map(function (name) { return name + "=" + encodeURIComponent(params[name]); })
    .join("&");
  window.location.href = "obnoza://" + action + (query ? "?" + query : "");
}

// Data too large for a URL is kept under a key; the request carries the key as bufferKey.
function obnozaBuffered(data) {
  var key = "buffer" + obnozaNextId++;
  obnozaBuffer[key] = data;
  return key;
}

// A request that is answered: the answer comes back to the waiting call by its callbackId.
function obnozaCall(action, params) {
  var callbackId = String(obnozaNextId++);
  params.callbackId = callbackId;
  return new Promise(function (resolve, reject) {
    obnozaWaiting[callbackId] = { resolve: resolve, reject: reject };
    obnozaSend(action, params);
  });
}

function obnozaAnswer(callbackId, value, error) {
  var waiting = obnozaWaiting[callbackId];
  if (!waiting) return;
  delete obnozaWaiting[callbackId];
  if (error) waiting.reject(new Error(error));
  else waiting.resolve(value);
}

function getBufferedData(key) {
  var data = obnozaBuffer[key];
  delete obnozaBuffer[key];
  return data;
}

function onSecureStorageResponse(callbackId, value, error) { obnozaAnswer(callbackId, value, error); }

function onFileBridgeResponse(callbackId, value, error) { obnozaAnswer(callbackId, value, error); }

function onHttpBridgeResponse(callbackId, value, error) { obnozaAnswer(callbackId, value, error); }

var obnoza = {
  libraryLoaded: function () { obnozaSend("libraryloaded"); },
  log: function (message) { obnozaSend("log", { message: message }); },
  openUrl: function (url) { obnozaSend("openurl", { url: url }); },
  // data: the image as base64.
  setImage: function (data) { obnozaSend("setimage", { bufferKey: obnozaBuffered(data) }); },
  setLedColor: function (color, ledBits) { obnozaSend("setledcolor", { color: color, ledBits: ledBits }); },
  // frames: [{ imageData: base64, delay: milliseconds }].
  setAnimation: function (frames, loop, loopCount) {
    obnozaSend("setanimation", { bufferKey: obnozaBuffered(JSON.stringify(frames)), loop: loop, loopCount: loopCount });
  },
  getPatterns: function () { obnozaSend("getpatterns"); },
  playPattern: function (name, loop) { obnozaSend("playpattern", { name: name, loop: loop }); },
  stopPattern: function () { obnozaSend("stoppattern"); },
  saveConfig: function (config) { obnozaSend("saveconfig", { data: JSON.stringify(config) }); },
  updatePreview: function (data) { obnozaSend("updatepreview", { bufferKey: obnozaBuffered(data) }); },
  setLedPreview: function (color, ledBits) { obnozaSend("setledpreview", { color: color, ledBits: ledBits }); },
  secureStorage: {
    setItem: function (key, value) { obnozaSend("securestorage", { action: "setitem", key: key, value: value }); },
    getItem: function (key) { return obnozaCall("securestorage", { action: "getitem", key: key }); },
    removeItem: function (key) { obnozaSend("securestorage", { action: "removeitem", key: key }); }
  },
  // Paths are relative to the plugin's folder, and only those its manifest's fileAccess names.
  fileBridge: {
    readText: function (path) { return obnozaCall("filebridge", { action: "readtext", path: path }); },
    readBytes: function (path) { return obnozaCall("filebridge", { action: "readbytes", path: path }); },
    exists: function (path) { return obnozaCall("filebridge", { action: "exists", path: path }); },
    listDir: function (path) { return obnozaCall("filebridge", { action: "listdir", path: path }); }
  },
  // request: { url, method, headers, body }; the answer: { status, statusText, headers, body } as JSON.
  httpBridge: {
    request: function (request) { return obnozaCall("httpbridge", { payload: JSON.stringify(request) }); }
  }
};
