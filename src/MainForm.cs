/*
 * Holds the constants and state the main window uses to host web messaging pages in WebView2. It
 * also holds Win32 imports for a custom frame and window checks, and fields for the tray, banners,
 * timers, team sync and updates. The scripts reply only through window.chrome.webview.postMessage,
 * using strings that start with 'asphub:' or 'telmetor:'. They read page globals such as __aspRE,
 * __aspRETip, __aspRENone, __aspRELabels and __asphubBlock. Every script here that installs
 * listeners or intervals sets a window flag on first run, except SpellOffJs, so injecting it again
 * into the same page does nothing. TelegramJs, ChatPhoneProbeJs, RealEstateDiagJs and SelectionJs
 * are probes whose result the caller reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using TelmeTor.Controls;
using TelmeTor.Models;
using TelmeTor.Services;

namespace TelmeTor
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The script evaluates to 1 at once, and the result arrives later in window.__aspTg, so
        /// the caller must poll that global. An empty string there means the search is still
        /// running. It first looks for the current user in the 'tt-global-state' localStorage JSON.
        /// If that fails, it takes a user id from 'user_auth' or the first 'account&lt;digits&gt;'
        /// key, and with no id it gives '-nouser'. Otherwise it opens each IndexedDB database whose
        /// name starts with 'tweb' and reads the 'users' store by numeric id, then by string id.
        /// Results: 'P&lt;phone&gt;|&lt;username&gt;' (for example 'P123|bob'), '-notfound' or
        /// '-err'.
        /// </summary>
        private const string TelegramJs =
            "(function(){window.__aspTg='';\n" +
            "try{\n" +
            " var gs=localStorage.getItem('tt-global-state');\n" +
            " if(gs){var g=JSON.parse(gs);var id=g.currentUserId;var u=id&&g.users&&g.users.byId&&g.users.byId[id];\n" +
            "   if(u){window.__aspTg='P'+(u.phoneNumber||'')+'|'+((u.usernames&&u.usernames[0]&&u.usernames[0].username)||u.username||'');return 1;}}\n" +
            " var uid=null;try{var a=JSON.parse(localStorage.getItem('user_auth')||'null');uid=a&&(a.id||a.userId);}catch(e){}\n" +
            " if(!uid){for(var k in localStorage){if(/^account\\d+$/.test(k)){try{var ac=JSON.parse(localStorage.getItem(k));if(ac&&(ac.userId||(ac.user_auth&&ac.user_auth.id))){uid=ac.userId||ac.user_auth.id;break;}}catch(e){}}}}\n" +
            " if(!uid){window.__aspTg='-nouser';return 1;}\n" +
            " var listP=indexedDB.databases?indexedDB.databases():Promise.resolve([{name:'tweb'}]);\n" +
            " listP.then(function(dbs){\n" +
            "  var names=(dbs||[]).map(function(d){return d.name;}).filter(function(n){return n&&n.indexOf('tweb')===0;});\n" +
            "  var i=0;\n" +
            "  function next(){\n" +
            "   if(i>=names.length){window.__aspTg='-notfound';return;}\n" +
            "   var r=indexedDB.open(names[i++]);\n" +
            "   r.onerror=next;\n" +
            "   r.onsuccess=function(){var db=r.result;\n" +
            "    if(!db.objectStoreNames.contains('users')){db.close();next();return;}\n" +
            "    var st=db.transaction('users','readonly').objectStore('users');\n" +
            "    var g1=st.get(Number(uid));\n" +
            "    g1.onsuccess=function(){var u=g1.result;\n" +
            "     function done(u){db.close();if(u){window.__aspTg='P'+(u.phone||'')+'|'+(u.username||(u.usernames&&u.usernames[0]&&u.usernames[0].username)||'');}else next();}\n" +
            "     if(u){done(u);return;}\n" +
            "     var g2=st.get(String(uid));g2.onsuccess=function(){done(g2.result);};g2.onerror=function(){done(null);};};\n" +
            "    g1.onerror=function(){db.close();next();};};\n" +
            "  }\n" +
            "  next();\n" +
            " }).catch(function(e){window.__aspTg='-err';});\n" +
            "}catch(e){window.__aspTg='-err';}\n" +
            "return 1;})()";
        /// <summary>
        /// Runs only in the top frame. It sets spellcheck="false" on the root element and on every
        /// input, textarea and contenteditable element. A MutationObserver then covers elements
        /// added later, both the added node itself and its descendants. Text nodes (nodeType other
        /// than 1) are skipped. When the document is still loading, the work waits for
        /// DOMContentLoaded so the first querySelectorAll sees the parsed page.
        /// </summary>
        private const string SpellOffJs =
            "(function(){\n" +
            "if (window.top !== window) return;\n" +
            "var SEL = 'input,textarea,[contenteditable]';\n" +
            "function off(root){ if(!root.querySelectorAll) return; var els = root.querySelectorAll(SEL); for (var i=0;i<els.length;i++) els[i].setAttribute('spellcheck','false'); }\n" +
            "function start(){\n" +
            "  document.documentElement.setAttribute('spellcheck','false');\n" +
            "  off(document);\n" +
            "  new MutationObserver(function(ms){\n" +
            "    for (var i=0;i<ms.length;i++) for (var j=0;j<ms[i].addedNodes.length;j++){\n" +
            "      var n = ms[i].addedNodes[j];\n" +
            "      if (n.nodeType !== 1) continue;\n" +
            "      if (n.matches && n.matches(SEL)) n.setAttribute('spellcheck','false');\n" +
            "      off(n);\n" +
            "    }\n" +
            "  }).observe(document.documentElement, { childList: true, subtree: true });\n" +
            "}\n" +
            "if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', start); else start();\n" +
            "})();";
        // بيئة WebView2 مشتركة بين كل الخدمات
        private Task<CoreWebView2Environment> _sharedEnvTask;

        // أعلام الأداء: تمنع المتصفح من خنق مؤقتات الخلفية وإيقاف الرسم حين لا تُرى النافذة
        private const string BrowserArgs =
            "--disable-background-timer-throttling " +
            "--disable-renderer-backgrounding " +
            "--disable-backgrounding-occluded-windows";
        private bool _profilesPrepared;
        private const bool ChatPhoneDiagOn = false;
        private System.Windows.Forms.Timer _chatPhoneDiagTimer;
        private string _chatPhoneDiagLast;
        private bool _chatPhoneDiagBusy;
        // الأرقام تُخفى جزئياً
        internal const string ChatPhoneProbeJs =
            "(function(){\n" +
            " function m(s){ return String(s||'').replace(/\\d{7,}/g,function(x){return x.slice(0,4)+'*'.repeat(x.length-7)+x.slice(-3);}); }\n" +
            " var r={};\n" +
            " try{\n" +
            "  var main=document.querySelector('#main');\n" +
            "  if(!main) return JSON.stringify({nochat:1});\n" +
            "  var h=main.querySelector('header');\n" +
            "  var t=h?(h.querySelector('span[title]')||h.querySelector('span[dir=auto]')):null;\n" +
            "  var tt=t?(t.getAttribute('title')||t.textContent||''):'';\n" +
            "  r.A=/^[+\\d\\s\\-().]{7,}$/.test(tt)?m(tt):(tt?'(name)':'');\n" +
            "  var ids=[]; var els=main.querySelectorAll('[data-id]');\n" +
            "  for(var i=0;i<els.length&&ids.length<2;i++){ var d=els[i].getAttribute('data-id')||''; var p=d.split('_'); ids.push(m(p.length>1?p[1]:d)); }\n" +
            "  r.B=ids;\n" +
            "  try{\n" +
            "   if(typeof window.require==='function'){\n" +
            "    var col=window.require('WAWebCollections');\n" +
            "    var chat=col&&col.Chat&&col.Chat.getActive?col.Chat.getActive():null;\n" +
            "    if(chat){\n" +
            "     r.C_id=m(chat.id&&chat.id._serialized);\n" +
            "     r.C_group=!!(chat.isGroup||(chat.id&&chat.id.server==='g.us'));\n" +
            "     var c=chat.contact;\n" +
            "     if(c){ r.C_pn=m(c.phoneNumber&&(c.phoneNumber._serialized||c.phoneNumber)); r.C_user=m(c.id&&c.id.user); }\n" +
            "     try{ var api=window.require('WAWebApiContact'); if(api&&api.getPhoneNumber&&chat.id){ var pn=api.getPhoneNumber(chat.id); r.C_lidpn=m(pn&&(pn._serialized||pn)); } }catch(e2){ r.C_lidErr=String(e2).slice(0,60); }\n" +
            "    } else r.C='none';\n" +
            "   } else r.C='norequire';\n" +
            "  }catch(e){ r.C_err=String(e).slice(0,80); }\n" +
            " }catch(e){ r.err=String(e).slice(0,80); }\n" +
            " return JSON.stringify(r);\n" +
            "})()";
        // === زر العقار في هيدر المحادثة (واتساب) ===
        private const bool RealEstateButtonWithoutFeature = true;
        private System.Windows.Forms.Timer _realEstateBtnTimer;
        private const string RealEstateButtonJs_v1 =
            "(function(){\n" +
            "if (window.__aspREInit) return; window.__aspREInit = true;\n" +
            "function digits(s){ return String(s||'').replace(/\\D/g,''); }\n" +
            "function activeChat(){ try{ if(typeof window.require!=='function') return null; var col=window.require('WAWebCollections'); return col&&col.Chat&&col.Chat.getActive?col.Chat.getActive():null; }catch(e){ return null; } }\n" +
            "function isGroup(chat){ return !!(chat&&(chat.isGroup||(chat.id&&chat.id.server==='g.us'))); }\n" +
            "function phone(){\n" +
            "  var chat=activeChat();\n" +
            "  if(chat){\n" +
            "    if(isGroup(chat)) return '';\n" +
            "    try{ var c=chat.contact, pn=c&&c.phoneNumber, s=pn&&(pn._serialized||pn.user||pn);\n" +
            "      if(s&&String(s).indexOf('@lid')<0){ var d=digits(String(s).split('@')[0]); if(d.length>=7) return d; } }catch(e){}\n" +
            "    try{ var api=window.require('WAWebApiContact'); var p=api&&api.getPhoneNumber?api.getPhoneNumber(chat.id):null; var ps=p&&(p._serialized||p.user||p);\n" +
            "      if(ps){ var d2=digits(String(ps).split('@')[0]); if(d2.length>=7) return d2; } }catch(e){}\n" +
            "    try{ if(chat.id&&chat.id.server==='c.us'){ var d3=digits(chat.id.user); if(d3.length>=7) return d3; } }catch(e){}\n" +
            "  }\n" +
            "  try{ var t=document.querySelector('#main header span[title]'); var tt=t?(t.getAttribute('title')||''):''; if(/^[+\\d\\s\\-().]{7,}$/.test(tt)) return digits(tt); }catch(e){}\n" +
            "  return '';\n" +
            "}\n" +
            "function place(){\n" +
            "  var main=document.querySelector('#main'); var old=document.getElementById('telmetor-re-btn');\n" +
            "  if(!window.__aspRE || !main || isGroup(activeChat())){ if(old) old.remove(); return; }\n" +
            "  var h=main.querySelector('header'); if(!h) return;\n" +
            "  var t=h.querySelector('span[title]')||h.querySelector('span[dir=auto]'); if(!t||!t.parentElement) return;\n" +
            "  if(old && t.parentElement.contains(old)){ old.title=window.__aspRETip||'RealEstate'; return; }\n" +
            "  if(old) old.remove();\n" +
            "  var b=document.createElement('button'); b.id='telmetor-re-btn'; b.type='button'; b.title=window.__aspRETip||'RealEstate';\n" +
            "  b.style.cssText='display:inline-flex;align-items:center;justify-content:center;width:26px;height:26px;margin:0 6px;padding:0;border:0;border-radius:50%;background:transparent;cursor:pointer;color:#f29200;vertical-align:middle;flex:none;';\n" +
            "  b.innerHTML='<svg viewBox=\"0 0 24 24\" width=\"18\" height=\"18\" fill=\"currentColor\" aria-hidden=\"true\"><path d=\"M12 3 2 11.5h3V21h5.5v-6h3v6H19v-9.5h3z\"/></svg>';\n" +
            "  b.onmouseenter=function(){ b.style.background='rgba(242,146,0,.15)'; };\n" +
            "  b.onmouseleave=function(){ b.style.background='transparent'; };\n" +
            "  var go=function(e){ e.preventDefault(); e.stopPropagation(); if(e.type!=='click') return; try{ window.chrome.webview.postMessage('telmetor:realestate:'+phone()); }catch(x){} };\n" +
            "  b.addEventListener('mousedown',go,true); b.addEventListener('click',go,true);\n" +
            "  t.parentElement.appendChild(b);\n" +
            "}\n" +
            "setInterval(place, 800);\n" +
            "})();";
        /// <summary>
        /// Uses its own flag, __aspREInit2, so it can start in a page where the first version
        /// already ran. Labels are cached per phone in __aspRELabels. paint() stores 'label|tip' in
        /// dataset.k and rewrites innerHTML only when that key changes, escaping &amp;, &lt; and
        /// &gt;. __aspRESetLabel stores a label and repaints at once if the button shows that
        /// phone. titleEl picks the header span whose text equals the chat's display name. Every
        /// 700 ms the button sits right after that span. On a phone change it sends
        /// 'telmetor:realestate-q:'+phone, but only if the phone has no cached label yet.
        /// </summary>
        private const string RealEstateButtonJs_v2 =
            "(function(){\n" +
            "if (window.__aspREInit2) return; window.__aspREInit2 = true;\n" +
            "window.__aspRELabels = window.__aspRELabels || {};\n" +
            "function digits(s){ return String(s||'').replace(/\\D/g,''); }\n" +
            "function activeChat(){ try{ if(typeof window.require!=='function') return null; var col=window.require('WAWebCollections'); return col&&col.Chat&&col.Chat.getActive?col.Chat.getActive():null; }catch(e){ return null; } }\n" +
            "function isGroup(chat){ return !!(chat&&(chat.isGroup||(chat.id&&chat.id.server==='g.us'))); }\n" +
            "function phone(){\n" +
            "  var chat=activeChat();\n" +
            "  if(chat){\n" +
            "    if(isGroup(chat)) return '';\n" +
            "    try{ var c=chat.contact, pn=c&&c.phoneNumber, s=pn&&(pn._serialized||pn.user||pn);\n" +
            "      if(s&&String(s).indexOf('@lid')<0){ var d=digits(String(s).split('@')[0]); if(d.length>=7) return d; } }catch(e){}\n" +
            "    try{ var api=window.require('WAWebApiContact'); var p=api&&api.getPhoneNumber?api.getPhoneNumber(chat.id):null; var ps=p&&(p._serialized||p.user||p);\n" +
            "      if(ps){ var d2=digits(String(ps).split('@')[0]); if(d2.length>=7) return d2; } }catch(e){}\n" +
            "    try{ if(chat.id&&chat.id.server==='c.us'){ var d3=digits(chat.id.user); if(d3.length>=7) return d3; } }catch(e){}\n" +
            "  }\n" +
            "  try{ var t=document.querySelector('#main header span[title]'); var tt=t?(t.getAttribute('title')||''):''; if(/^[+\\d\\s\\-().]{7,}$/.test(tt)) return digits(tt); }catch(e){}\n" +
            "  return '';\n" +
            "}\n" +
            "var ICON='<svg viewBox=\"0 0 24 24\" width=\"16\" height=\"16\" fill=\"currentColor\" aria-hidden=\"true\" style=\"flex:none\"><path d=\"M12 3 2 11.5h3V21h5.5v-6h3v6H19v-9.5h3z\"/></svg>';\n" +
            "function paint(b){\n" +
            "  var lab=window.__aspRELabels[b.dataset.p||'']||'';\n" +
            "  var key=lab+'|'+(window.__aspRETip||'');\n" +
            "  if(b.dataset.k===key) return; b.dataset.k=key;\n" +
            "  b.innerHTML=ICON+(lab?'<span style=\"overflow:hidden;text-overflow:ellipsis;white-space:nowrap\">'+lab.replace(/[&<>]/g,function(c){return {'&':'&amp;','<':'&lt;','>':'&gt;'}[c];})+'</span>':'');\n" +
            "  b.style.padding=lab?'0 9px':'0';\n" +
            "  b.style.width=lab?'auto':'26px';\n" +
            "  b.title=(window.__aspRETip||'RealEstate')+(lab?' — '+lab:'');\n" +
            "}\n" +
            "window.__aspRESetLabel=function(p,lab){ window.__aspRELabels[p]=lab||''; var b=document.getElementById('telmetor-re-btn'); if(b&&b.dataset.p===p) { b.dataset.k=''; paint(b); } };\n" +
            "function titleEl(h, chat){\n" +
            "  var name=''; try{ name=String((chat&&(chat.formattedTitle||chat.name||(chat.contact&&(chat.contact.name||chat.contact.pushname))))||'').trim(); }catch(e){}\n" +
            "  var spans=h.querySelectorAll('span[dir=auto], span[title]');\n" +
            "  if(name){ for(var i=0;i<spans.length;i++){ var tx=(spans[i].getAttribute('title')||spans[i].textContent||'').trim(); if(tx===name) return spans[i]; } }\n" +
            "  return h.querySelector('span[dir=auto]')||h.querySelector('span[title]');\n" +
            "}\n" +
            "function place(){\n" +
            "  var main=document.querySelector('#main'); var old=document.getElementById('telmetor-re-btn');\n" +
            "  if(!window.__aspRE || !main || isGroup(activeChat())){ if(old) old.remove(); return; }\n" +
            "  var h=main.querySelector('header'); if(!h) return;\n" +
            "  var t=titleEl(h, activeChat()); if(!t||!t.parentElement) return; /* 2026-12-01: الاسم نفسه، لا السطر الثاني (Business Account / last seen) */\n" +
            "  var b=old;\n" +
            "  if(!b || b.previousElementSibling!==t){\n" +
            "    if(b) b.remove();\n" +
            "    b=document.createElement('button'); b.id='telmetor-re-btn'; b.type='button';\n" +
            "    b.style.cssText='display:inline-flex;align-items:center;gap:5px;height:24px;min-width:26px;max-width:240px;margin:0 8px;border:0;border-radius:12px;background:rgba(242,146,0,.14);cursor:pointer;color:#f29200;font-size:13px;font-weight:500;line-height:24px;vertical-align:middle;flex:none;justify-content:center;';\n" +
            "    b.onmouseenter=function(){ b.style.background='rgba(242,146,0,.26)'; };\n" +
            "    b.onmouseleave=function(){ b.style.background='rgba(242,146,0,.14)'; };\n" +
            "    var go=function(e){ e.preventDefault(); e.stopPropagation(); if(e.type!=='click') return; try{ window.chrome.webview.postMessage('telmetor:realestate:'+(b.dataset.p||phone())); }catch(x){} };\n" +
            "    b.addEventListener('mousedown',go,true); b.addEventListener('click',go,true);\n" +
            "    try{ t.style.flex='0 1 auto'; }catch(e){}\n" +
            "    t.insertAdjacentElement('afterend', b);\n" +
            "  }\n" +
            "  var p=phone();\n" +
            "  if(b.dataset.p!==p){ b.dataset.p=p; b.dataset.k=''; if(p && !(p in window.__aspRELabels)){ try{ window.chrome.webview.postMessage('telmetor:realestate-q:'+p); }catch(x){} } }\n" +
            "  paint(b);\n" +
            "}\n" +
            "setInterval(place, 700);\n" +
            "})();";
        /// <summary>
        /// Once per page (flag __aspREInit3), the button is an absolutely positioned child of
        /// #main. If #main is static it is set to position:relative, so left/top are measured from
        /// #main. The button is removed when the header or title is missing. Pointer, mouse and
        /// touch events are stopped in the capture phase, so the header never sees them, and only
        /// click posts. paint shows the label, else the tip, else 'RealEstate', in grey when the
        /// label equals __aspRENone. Position: x is 12 px after the end of the title text (before
        /// it in RTL), clamped to [8, main width - button width - 8]. For example, main left 100,
        /// text right 400 gives x=312. y centres the button in the header.
        /// </summary>
        private const string RealEstateButtonJs =
            "(function(){\n" +
            "if (window.__aspREInit3) return; window.__aspREInit3 = true;\n" +
            "window.__aspRELabels = window.__aspRELabels || {};\n" +
            "function digits(s){ return String(s||'').replace(/\\D/g,''); }\n" +
            "function activeChat(){ try{ if(typeof window.require!=='function') return null; var col=window.require('WAWebCollections'); return col&&col.Chat&&col.Chat.getActive?col.Chat.getActive():null; }catch(e){ return null; } }\n" +
            "function isGroup(chat){ return !!(chat&&(chat.isGroup||(chat.id&&chat.id.server==='g.us'))); }\n" +
            "function phone(){\n" +
            "  var chat=activeChat();\n" +
            "  if(chat){\n" +
            "    if(isGroup(chat)) return '';\n" +
            "    try{ var c=chat.contact, pn=c&&c.phoneNumber, s=pn&&(pn._serialized||pn.user||pn);\n" +
            "      if(s&&String(s).indexOf('@lid')<0){ var d=digits(String(s).split('@')[0]); if(d.length>=7) return d; } }catch(e){}\n" +
            "    try{ var api=window.require('WAWebApiContact'); var p=api&&api.getPhoneNumber?api.getPhoneNumber(chat.id):null; var ps=p&&(p._serialized||p.user||p);\n" +
            "      if(ps){ var d2=digits(String(ps).split('@')[0]); if(d2.length>=7) return d2; } }catch(e){}\n" +
            "    try{ if(chat.id&&chat.id.server==='c.us'){ var d3=digits(chat.id.user); if(d3.length>=7) return d3; } }catch(e){}\n" +
            "  }\n" +
            "  try{ var t=document.querySelector('#main header span[title]'); var tt=t?(t.getAttribute('title')||''):''; if(/^[+\\d\\s\\-().]{7,}$/.test(tt)) return digits(tt); }catch(e){}\n" +
            "  return '';\n" +
            "}\n" +
            "function titleEl(h, chat){\n" +
            "  var name=''; try{ name=String((chat&&(chat.formattedTitle||chat.name||(chat.contact&&(chat.contact.name||chat.contact.pushname))))||'').trim(); }catch(e){}\n" +
            "  var spans=h.querySelectorAll('span[dir=auto], span[title]');\n" +
            "  if(name){ for(var i=0;i<spans.length;i++){ var tx=(spans[i].getAttribute('title')||spans[i].textContent||'').trim(); if(tx===name) return spans[i]; } }\n" +
            "  return h.querySelector('span[dir=auto]')||h.querySelector('span[title]');\n" +
            "}\n" +
            "var ICON='<svg viewBox=\"0 0 24 24\" width=\"16\" height=\"16\" fill=\"currentColor\" aria-hidden=\"true\" style=\"flex:none\"><path d=\"M12 3 2 11.5h3V21h5.5v-6h3v6H19v-9.5h3z\"/></svg>';\n" +
            "function esc(x){ return String(x).replace(/[&<>]/g,function(c){return {'&':'&amp;','<':'&lt;','>':'&gt;'}[c];}); }\n" +
            "function paint(b){\n" +
            "  var p=b.dataset.p||''; var has=(p in window.__aspRELabels); var lab=has?window.__aspRELabels[p]:'';\n" +
            "  var none=(lab===window.__aspRENone);\n" +
            "  var text=lab||window.__aspRETip||'RealEstate';\n" +
            "  var key=text+'|'+none;\n" +
            "  if(b.dataset.k===key) return; b.dataset.k=key;\n" +
            "  b.innerHTML=ICON+'<span style=\"overflow:hidden;text-overflow:ellipsis;white-space:nowrap\">'+esc(text)+'</span>';\n" +
            "  b.style.background=none?'#5f6b73':'#f29200';\n" +
            "  b.title=(window.__aspRETip||'RealEstate')+(lab?' — '+lab:'');\n" +
            "}\n" +
            "window.__aspRESetLabel=function(p,lab){ window.__aspRELabels[p]=lab||''; var b=document.getElementById('telmetor-re-btn'); if(b&&b.dataset.p===p){ b.dataset.k=''; paint(b); } };\n" +
            "function stop(e){ e.stopPropagation(); if(e.type!=='click') e.preventDefault(); }\n" +
            "function place(){\n" +
            "  var main=document.querySelector('#main'); var b=document.getElementById('telmetor-re-btn');\n" +
            "  if(!window.__aspRE || !main || isGroup(activeChat())){ if(b) b.remove(); return; }\n" +
            "  var h=main.querySelector('header'); if(!h){ if(b) b.remove(); return; }\n" +
            "  var t=titleEl(h, activeChat()); if(!t){ if(b) b.remove(); return; }\n" +
            "  if(!b || b.parentElement!==main){\n" +
            "    if(b) b.remove();\n" +
            "    b=document.createElement('button'); b.id='telmetor-re-btn'; b.type='button';\n" +
            "    b.style.cssText='position:absolute;z-index:2147483000;display:inline-flex;align-items:center;gap:6px;height:28px;max-width:260px;padding:0 12px;border:0;border-radius:14px;background:#f29200;color:#fff;font-size:13px;font-weight:600;line-height:28px;cursor:pointer;box-shadow:0 1px 4px rgba(0,0,0,.35);white-space:nowrap;';\n" +
            "    b.onmouseenter=function(){ b.style.filter='brightness(1.12)'; };\n" +
            "    b.onmouseleave=function(){ b.style.filter=''; };\n" +
            "    ['pointerdown','pointerup','mousedown','mouseup','dblclick','touchstart','touchend'].forEach(function(n){ b.addEventListener(n,stop,true); });\n" +
            "    b.addEventListener('click',function(e){ e.preventDefault(); e.stopPropagation(); try{ window.chrome.webview.postMessage('telmetor:realestate:'+(b.dataset.p||phone())); }catch(x){} },true);\n" +
            "    if(getComputedStyle(main).position==='static') main.style.position='relative';\n" +
            "    main.appendChild(b);\n" +
            "  }\n" +
            "  var p=phone();\n" +
            "  if(b.dataset.p!==p){ b.dataset.p=p; b.dataset.k=''; if(p && !(p in window.__aspRELabels)){ try{ window.chrome.webview.postMessage('telmetor:realestate-q:'+p); }catch(x){} } }\n" +
            "  paint(b);\n" +
            "  // المكان: مباشرة بعد نص الاسم (حسب اتجاه الواجهة)\n" +
            "  try{\n" +
            "    var r=document.createRange(); r.selectNodeContents(t); var tr=r.getBoundingClientRect(); if(!tr.width) tr=t.getBoundingClientRect();\n" +
            "    var mr=main.getBoundingClientRect(); var hr=h.getBoundingClientRect();\n" +
            "    var rtl=getComputedStyle(h).direction==='rtl';\n" +
            "    var bw=b.offsetWidth||120, bh=b.offsetHeight||28;\n" +
            "    var x=rtl?(tr.left-mr.left-bw-12):(tr.right-mr.left+12);\n" +
            "    x=Math.max(8, Math.min(x, mr.width-bw-8));\n" +
            "    var y=hr.top-mr.top+(hr.height-bh)/2;\n" +
            "    b.style.left=Math.round(x)+'px'; b.style.top=Math.round(y)+'px';\n" +
            "  }catch(e){}\n" +
            "}\n" +
            "setInterval(place, 500);\n" +
            "window.addEventListener('resize', place);\n" +
            "})();";
        private string _reDiagLast;
        private int _reTicks;
        /// <summary>
        /// Returns a JSON snapshot for the button: flags for __aspRE, __aspREInit3, #main, header
        /// and the button. When the button exists, it adds its rounded rect as [left, top, width,
        /// height] and its parent's id or tag. It also calls elementFromPoint at the button's
        /// centre to report what is on top: 'self' for the button or a descendant, 'none', or tag
        /// plus the first 30 chars of the class. On an exception it returns 'err ...', which is not
        /// JSON, so a reader must handle both forms.
        /// </summary>
        private const string RealEstateDiagJs =
            "(function(){try{var b=document.getElementById('telmetor-re-btn');var m=document.querySelector('#main');var r={re:!!window.__aspRE,init3:!!window.__aspREInit3,main:!!m,header:!!(m&&m.querySelector('header')),btn:!!b};" +
            "if(b){var q=b.getBoundingClientRect();r.rect=[Math.round(q.left),Math.round(q.top),Math.round(q.width),Math.round(q.height)];var e=document.elementFromPoint(q.left+q.width/2,q.top+q.height/2);" +
            "r.top=e?(e===b||b.contains(e)?'self':(e.tagName+'.'+String(e.className||'').slice(0,30))):'none';" +
            "r.parent=b.parentElement?b.parentElement.id||b.parentElement.tagName:'';}" +
            "return JSON.stringify(r);}catch(x){return 'err '+x;}})()";
        private const bool ReDiagOn = false;
        /// <summary>
        /// Reports the open chat to the host as 'telmetor:re-chat:' plus a key. The key is '' when no
        /// chat is open, 'g' for groups, the digit string for a phone of at least 7 digits, and '?'
        /// when no phone can be found. It posts only when the key changes. Resetting last on
        /// visibilitychange makes the next tick resend the key after the page is shown again.
        /// </summary>
        private const string RealEstateChatJs =
            "(function(){\n" +
            "if (window.__aspREChat) return; window.__aspREChat = true;\n" +
            "function digits(s){ return String(s||'').replace(/\\D/g,''); }\n" +
            "function activeChat(){ try{ if(typeof window.require!=='function') return null; var col=window.require('WAWebCollections'); return col&&col.Chat&&col.Chat.getActive?col.Chat.getActive():null; }catch(e){ return null; } }\n" +
            "function key(){\n" +
            "  if(!document.querySelector('#main')) return '';\n" +
            "  var chat=activeChat();\n" +
            "  if(chat){\n" +
            "    if(chat.isGroup||(chat.id&&chat.id.server==='g.us')) return 'g';\n" +
            "    try{ var c=chat.contact, pn=c&&c.phoneNumber, s=pn&&(pn._serialized||pn.user||pn);\n" +
            "      if(s&&String(s).indexOf('@lid')<0){ var d=digits(String(s).split('@')[0]); if(d.length>=7) return d; } }catch(e){}\n" +
            "    try{ var api=window.require('WAWebApiContact'); var p=api&&api.getPhoneNumber?api.getPhoneNumber(chat.id):null; var ps=p&&(p._serialized||p.user||p);\n" +
            "      if(ps){ var d2=digits(String(ps).split('@')[0]); if(d2.length>=7) return d2; } }catch(e){}\n" +
            "    try{ if(chat.id&&chat.id.server==='c.us'){ var d3=digits(chat.id.user); if(d3.length>=7) return d3; } }catch(e){}\n" +
            "  }\n" +
            "  try{ var t=document.querySelector('#main header span[title]'); var tt=t?(t.getAttribute('title')||''):''; if(/^[+\\d\\s\\-().]{7,}$/.test(tt)) return digits(tt); }catch(e){}\n" +
            "  return '?';\n" +
            "}\n" +
            "var last=null;\n" +
            "function tick(){ var k=key(); if(k!==last){ last=k; try{ window.chrome.webview.postMessage('telmetor:re-chat:'+k); }catch(x){} } }\n" +
            "setInterval(tick, 600);\n" +
            "document.addEventListener('visibilitychange', function(){ last=null; });\n" +
            "})();";
        private System.Windows.Forms.Button _reBarBtn;
        private string _reBarPhone;
        private bool _reHover;
        private bool _rePress;
        private bool _reBarBusy;
        private List<ServiceItem> _services;
        private string _activeId;
        private AppSettings _settings;

		private NotifyIcon _tray;
		private ContextMenuStrip _trayMenu;
		private ToolStripMenuItem _trayLockItem;
		private LockPanel _lockPanel;

		private bool _exiting;
		private bool _locked;
		private BrandMark _emptyBrand;
		private bool _fittingBottom;
		private Button _btnMore;
		private bool _takingGlyph;

		/// <summary>
		/// Flags for drawing one glyph centred both ways on a single line. NoPrefix draws '&amp;'
		/// as itself, not as a mnemonic underline marker. NoClipping lets a glyph wider than its
		/// rectangle still show in full.
		/// </summary>
		private const TextFormatFlags GlyphFlags =
			TextFormatFlags.HorizontalCenter | TextFormatFlags.NoClipping
			| TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
			| TextFormatFlags.VerticalCenter;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel panelContent;
        private System.Windows.Forms.Panel panelSidebar;
        private System.Windows.Forms.FlowLayoutPanel flowServices;
        private System.Windows.Forms.Panel panelSidebarBottom;
        private System.Windows.Forms.Button btnAdd;
        private System.Windows.Forms.Button btnTheme;
        private System.Windows.Forms.Button btnSettings;
        private System.Windows.Forms.Label lblEmpty;
        private System.Windows.Forms.Button btnFocus;
        private System.Windows.Forms.Timer _focusTimer;
        /// <summary>
        /// Nullable, so it starts as null, which differs from both true and false; the first
        /// comparison with any real state therefore counts as a change.
        /// </summary>
        private bool? _lastBlockState;

        /// <summary>
        /// Once per page (flag __asphubHooked), this replaces window.Notification with a wrapper.
        /// __asphubBlock is checked on every call, so changing that global takes effect without
        /// injecting again. It is set to false only when undefined, so a value set earlier
        /// survives. While blocked, the wrapper returns a stub with no-op close, addEventListener
        /// and removeEventListener, so page code that calls them does not throw. Copying the
        /// prototype keeps instanceof Notification working, and permission and requestPermission
        /// forward to the real constructor. ServiceWorkerRegistration.showNotification is patched
        /// the same way and resolves at once while blocked.
        /// </summary>
        private const string NotificationHookJs =
            "(function(){\n" +
            "if (window.__asphubHooked) return; window.__asphubHooked = true;\n" +
            "if (typeof window.__asphubBlock === 'undefined') window.__asphubBlock = false;\n" +
            "var N = window.Notification;\n" +
            "if (N) {\n" +
            "  var W = function(title, options) {\n" +
            "    if (window.__asphubBlock) return { close: function(){}, addEventListener: function(){}, removeEventListener: function(){} };\n" +
            "    return new N(title, options);\n" +
            "  };\n" +
            "  W.prototype = N.prototype;\n" +
            "  try { Object.defineProperty(W, 'permission', { get: function(){ return N.permission; } }); } catch(e) {}\n" +
            "  W.requestPermission = function(){ return N.requestPermission.apply(N, arguments); };\n" +
            "  try { window.Notification = W; } catch(e) {}\n" +
            "}\n" +
            "if (window.ServiceWorkerRegistration && ServiceWorkerRegistration.prototype.showNotification) {\n" +
            "  var orig = ServiceWorkerRegistration.prototype.showNotification;\n" +
            "  ServiceWorkerRegistration.prototype.showNotification = function(){\n" +
            "    if (window.__asphubBlock) return Promise.resolve();\n" +
            "    return orig.apply(this, arguments);\n" +
            "  };\n" +
            "}\n" +
            "})();";
        /// <summary>
        /// Same wrapping as NotificationHookJs, and each real notification it creates also gets a
        /// click listener that posts 'asphub:notification-click'. Both scripts use the guard
        /// __asphubHooked, so whichever runs first in a page wins and the other returns at once.
        /// Stub notifications made while blocked never report clicks.
        /// </summary>
        private const string NotificationHookJsV2 =
            "(function(){\n" +
            "if (window.__asphubHooked) return; window.__asphubHooked = true;\n" +
            "if (typeof window.__asphubBlock === 'undefined') window.__asphubBlock = false;\n" +
            "function tellHost(){ try { window.chrome.webview.postMessage('asphub:notification-click'); } catch(e) {} }\n" +
            "var N = window.Notification;\n" +
            "if (N) {\n" +
            "  var W = function(title, options) {\n" +
            "    if (window.__asphubBlock) return { close: function(){}, addEventListener: function(){}, removeEventListener: function(){} };\n" +
            "    var n = new N(title, options);\n" +
            "    try { n.addEventListener('click', tellHost); } catch(e) {}\n" +
            "    return n;\n" +
            "  };\n" +
            "  W.prototype = N.prototype;\n" +
            "  try { Object.defineProperty(W, 'permission', { get: function(){ return N.permission; } }); } catch(e) {}\n" +
            "  W.requestPermission = function(){ return N.requestPermission.apply(N, arguments); };\n" +
            "  try { window.Notification = W; } catch(e) {}\n" +
            "}\n" +
            "if (window.ServiceWorkerRegistration && ServiceWorkerRegistration.prototype.showNotification) {\n" +
            "  var orig = ServiceWorkerRegistration.prototype.showNotification;\n" +
            "  ServiceWorkerRegistration.prototype.showNotification = function(){\n" +
            "    if (window.__asphubBlock) return Promise.resolve();\n" +
            "    return orig.apply(this, arguments);\n" +
            "  };\n" +
            "}\n" +
            "})();";
        private string _lastActiveId;
        private System.Windows.Forms.Timer _hibernateTimer;
        private bool _waking;
        private string[] _pendingExternalCommand;
        private string _languageNoticeFor;
        private System.Windows.Forms.Timer _diagTimer;
        private Panel _licBanner;
        private Label _licLabel;
        private Button _licBuy;
        private Button _licLater;
        private System.Windows.Forms.Timer _licTimer;
        private int _licBannerStep;
        private bool _licDialogOpen;
        private Panel _keepBanner;
        private Label _keepLabel;
        private Button _keepChoose;
        private Button _keepBuy;
        private string _licSig;
        private bool _memoryLevelUnsupported;
        /// <summary>
        /// Posts 'asphub:mousedown' for every mouse press in the document. It listens in the
        /// capture phase, so the message goes out before any page handler can stop propagation. It
        /// has no top-frame check, so it also posts from any frame it is injected into. The
        /// __asphubMenuClose flag keeps repeat injection from adding a second listener.
        /// </summary>
        private const string MenuCloseJs =
            "(function(){\n" +
            "if (window.__asphubMenuClose) return; window.__asphubMenuClose = true;\n" +
            "document.addEventListener('mousedown', function(){\n" +
            "  try { window.chrome.webview.postMessage('asphub:mousedown'); } catch(x) {}\n" +
            "}, true);\n" +
            "})();";
        private Dictionary<string, string> _phoneTails;
        private System.Windows.Forms.Timer _phoneTailTimer;
        private System.Windows.Forms.Button btnQuickReply;
        private Panel _qrBar;
        private Button _qrBarSave;
        private Button _qrBarManage;
        private Label _qrBarHint;
        private bool _qrDialogOpen;
        /// <summary>
        /// CopyIconGlyph is a code point that is meaningful only in this font; drawn in another
        /// font it shows a different or missing character.
        /// </summary>
        private const string CopyIconFont = "Segoe MDL2 Assets";
        private const string CopyIconGlyph = "\uE77F";
        /// <summary>
        /// Returns the selected text, or '' when nothing is selected or an exception occurs. Text
        /// selected inside a focused input or textarea is read from value with selectionStart and
        /// selectionEnd, because window.getSelection does not reach into form fields. Every other
        /// case uses the page selection.
        /// </summary>
        private const string SelectionJs =
            "(function(){try{\n" +
            "var a=document.activeElement;\n" +
            "if(a&&(a.tagName==='TEXTAREA'||a.tagName==='INPUT')&&typeof a.selectionStart==='number'&&a.selectionStart!==a.selectionEnd)\n" +
            "  return a.value.substring(a.selectionStart,a.selectionEnd);\n" +
            "var s=window.getSelection();return s?String(s):'';\n" +
            "}catch(e){return '';}})()";
        /// <summary>
        /// Top frame only, once per page. Items {s shortcut, t title, x text} come from a host
        /// message {asphubQR, h, rtl}, which the script requests by posting 'asphub:qr:need';
        /// Ctrl+Shift+S is forwarded. After input or keyup, RE tests the text before a collapsed
        /// caret: '/' or '\' at the start or after whitespace, then up to 40 chars. For example,
        /// 'hi /gr' gives q 'gr' and start at the '/'. match() lists shortcut-prefix hits before
        /// substring hits, at most 8. Escape hides the list until the trigger moves. Inputs get the
        /// native value setter plus an input event. Editable roots get a delete, then a synthetic
        /// paste, then insertText if the paste is not handled.
        /// </summary>
        private const string QuickReplyJs =
            "(function(){\n" +
            "if (window.top !== window || window.__asphubQR) return; window.__asphubQR = true;\n" +
            "var items = [], box = null, list = [], idx = 0, ctx = null, busy = false, dismissed = null;\n" +
            "// 2026-10-15: عنوان القائمة واتجاهها يأتيان من البرنامج حسب لغة الواجهة\n" +
            "var hdr = '', rtl = true;\n" +
            "function post(m){ try { window.chrome.webview.postMessage(m); } catch(x) {} }\n" +
            "try {\n" +
            "  window.chrome.webview.addEventListener('message', function(e){\n" +
            "    var d = e.data;\n" +
            "    // 2026-10-15: السطر السابق — معطّل\n" +
            "    // if (d && d.asphubQR) { items = d.asphubQR || []; if (visible()) update(); }\n" +
            "    if (d && d.asphubQR) { items = d.asphubQR || []; hdr = d.h || ''; rtl = d.rtl !== false; if (visible()) update(); }\n" +
            "  });\n" +
            "} catch(x) {}\n" +
            "post('asphub:qr:need');\n" +
            "\n" +
            "document.addEventListener('keydown', function(e){\n" +
            "  if (e.ctrlKey && e.shiftKey && !e.altKey && !e.metaKey && e.code === 'KeyS') {\n" +
            "    e.preventDefault(); e.stopPropagation();\n" +
            "    post('asphub:key:Ctrl+Shift+S');\n" +
            "  }\n" +
            "}, true);\n" +
            "\n" +
            "function norm(s){ return String(s || '').toLowerCase(); }\n" +
            "function isTextInput(el){\n" +
            "  return !!el && (el.tagName === 'TEXTAREA' || (el.tagName === 'INPUT' && /^(text|search)?$/i.test(el.getAttribute('type') || '')));\n" +
            "}\n" +
            "function editRoot(el){\n" +
            "  var r = null;\n" +
            "  while (el && el.nodeType === 1) { if (el.isContentEditable) r = el; el = el.parentElement; }\n" +
            "  return r;\n" +
            "}\n" +
            "// 2026-10-15: السطر السابق (/ فقط) — معطّل\n" +
            "// var RE = /(^|\\s)\\/([^\\s\\/]{0,40})$/;\n" +
            "// 2026-10-15: / أو \\ ، والمجموعة 2 = الرمز المكتوب، والمجموعة 3 = كلمة البحث\n" +
            "var RE = /(^|\\s)([\\/\\\\])([^\\s\\/\\\\]{0,40})$/;\n" +
            "function getCtx(){\n" +
            "  var a = document.activeElement, m, before;\n" +
            "  if (isTextInput(a)) {\n" +
            "    if (typeof a.selectionStart !== 'number' || a.selectionStart !== a.selectionEnd) return null;\n" +
            "    before = a.value.substring(0, a.selectionStart);\n" +
            "    m = RE.exec(before); if (!m) return null;\n" +
            "    // 2026-10-15: السطر السابق — معطّل\n" +
            "    // return { kind: 'input', el: a, q: m[2], start: a.selectionStart - m[2].length - 1, end: a.selectionStart };\n" +
            "    return { kind: 'input', el: a, ch: m[2], q: m[3], start: a.selectionStart - m[3].length - 1, end: a.selectionStart };\n" +
            "  }\n" +
            "  var root = editRoot(a);\n" +
            "  if (!root) return null;\n" +
            "  var sel = window.getSelection();\n" +
            "  if (!sel || sel.rangeCount === 0 || !sel.isCollapsed) return null;\n" +
            "  var node = sel.anchorNode, off = sel.anchorOffset;\n" +
            "  if (!node || node.nodeType !== 3 || !root.contains(node)) return null;\n" +
            "  before = node.textContent.substring(0, off);\n" +
            "  m = RE.exec(before); if (!m) return null;\n" +
            "  // 2026-10-15: السطر السابق — معطّل\n" +
            "  // return { kind: 'ce', el: root, node: node, q: m[2], start: off - m[2].length - 1, end: off };\n" +
            "  return { kind: 'ce', el: root, node: node, ch: m[2], q: m[3], start: off - m[3].length - 1, end: off };\n" +
            "}\n" +
            "function match(q){\n" +
            "  q = norm(q);\n" +
            "  var a = [], b = [];\n" +
            "  for (var i = 0; i < items.length; i++) {\n" +
            "    var it = items[i], s = norm(it.s), t = norm(it.t), x = norm(it.x);\n" +
            "    if (!q) { a.push(it); continue; }\n" +
            "    if (s && s.indexOf(q) === 0) a.push(it);\n" +
            "    else if ((s && s.indexOf(q) >= 0) || t.indexOf(q) >= 0 || x.indexOf(q) >= 0) b.push(it);\n" +
            "  }\n" +
            "  return a.concat(b).slice(0, 8);\n" +
            "}\n" +
            "function dark(){ try { return window.matchMedia('(prefers-color-scheme: dark)').matches; } catch(x) { return false; } }\n" +
            "function visible(){ return !!box && box.style.display !== 'none' && !!ctx; }\n" +
            "function hide(){ if (box) box.style.display = 'none'; ctx = null; list = []; }\n" +
            "function ensureBox(){\n" +
            "  if (box && document.documentElement.contains(box)) return box;\n" +
            "  box = document.createElement('div');\n" +
            "  box.setAttribute('dir', 'auto');\n" +
            "  box.style.cssText = 'position:fixed;z-index:2147483647;display:none;overflow-y:auto;border-radius:10px;' +\n" +
            "    'box-shadow:0 6px 24px rgba(0,0,0,.25);font:14px Segoe UI,Tahoma,sans-serif;padding:4px 0;box-sizing:border-box;';\n" +
            "  box.addEventListener('mousedown', function(e){ e.preventDefault(); }, true);\n" +
            "  (document.body || document.documentElement).appendChild(box);\n" +
            "  return box;\n" +
            "}\n" +
            "function position(){\n" +
            "  var r = ctx.el.getBoundingClientRect();\n" +
            "  var w = Math.min(Math.max(r.width, 320), 520);\n" +
            "  var rtl = false;\n" +
            "  try { rtl = getComputedStyle(ctx.el).direction === 'rtl'; } catch(x) {}\n" +
            "  var left = rtl ? r.right - w : r.left;\n" +
            "  if (left + w > window.innerWidth - 8) left = window.innerWidth - w - 8;\n" +
            "  if (left < 8) left = 8;\n" +
            "  box.style.width = w + 'px';\n" +
            "  box.style.left = left + 'px';\n" +
            "  box.style.top = ''; box.style.bottom = '';\n" +
            "  if (r.top > 200) {\n" +
            "    box.style.bottom = (window.innerHeight - r.top + 6) + 'px';\n" +
            "    box.style.maxHeight = Math.min(340, r.top - 16) + 'px';\n" +
            "  } else {\n" +
            "    box.style.top = (r.bottom + 6) + 'px';\n" +
            "    box.style.maxHeight = Math.max(120, Math.min(340, window.innerHeight - r.bottom - 16)) + 'px';\n" +
            "  }\n" +
            "}\n" +
            "function render(){\n" +
            "  var b = ensureBox(), d = dark();\n" +
            "  b.style.background = d ? '#233138' : '#ffffff';\n" +
            "  b.style.color = d ? '#e9edef' : '#111b21';\n" +
            "  b.style.border = '1px solid ' + (d ? '#3b4a54' : '#d1d7db');\n" +
            "  while (b.firstChild) b.removeChild(b.firstChild);\n" +
            "  var head = document.createElement('div');\n" +
            "  // 2026-10-15: السطر السابق — معطّل\n" +
            "  // head.textContent = 'الرسائل الجاهزة — ↑↓ للتنقل، Enter للإدراج، Esc للإغلاق';\n" +
            "  head.textContent = hdr || 'Quick replies';\n" +
            "  head.setAttribute('dir', rtl ? 'rtl' : 'ltr');\n" +
            "  head.style.cssText = 'padding:4px 12px 6px;font-size:12px;opacity:.65;';\n" +
            "  b.appendChild(head);\n" +
            "  for (var i = 0; i < list.length; i++) {\n" +
            "    (function(k){\n" +
            "      var it = list[k];\n" +
            "      var row = document.createElement('div');\n" +
            "      row.style.cssText = 'padding:6px 12px;cursor:pointer;' + (k === idx ? 'background:' + (d ? '#2a3942' : '#f0f2f5') + ';' : '');\n" +
            "      // 2026-10-15: الكود السابق (الاختصار ملتصق بالتسمية) — معطّل\n" +
            "      // var t = document.createElement('div');\n" +
            "      // t.style.cssText = 'font-weight:600;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;';\n" +
            "      // t.textContent = (it.t || '') + (it.s ? '   /' + it.s : '');\n" +
            "      // 2026-10-15: سطر أول: التسمية على اليمين، والاختصار على اليسار بلون أخف وبنفس الرمز المكتوب (/ أو \\)\n" +
            "      var t = document.createElement('div');\n" +
            "      // 2026-10-15: السطر السابق (دائماً من اليمين) — معطّل\n" +
            "      // t.style.cssText = 'display:flex;direction:rtl;align-items:baseline;gap:12px;';\n" +
            "      // 2026-10-15: العربية: التسمية يميناً والاختصار يساراً، واللغات الأخرى بالعكس\n" +
            "      t.style.cssText = 'display:flex;direction:' + (rtl ? 'rtl' : 'ltr') + ';align-items:baseline;gap:12px;';\n" +
            "      var tt = document.createElement('div');\n" +
            "      tt.setAttribute('dir', 'auto');\n" +
            "      // 2026-10-15: السطر السابق — معطّل\n" +
            "      // tt.style.cssText = 'flex:1;min-width:0;text-align:right;font-weight:600;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;';\n" +
            "      tt.style.cssText = 'flex:1;min-width:0;text-align:' + (rtl ? 'right' : 'left') + ';font-weight:600;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;';\n" +
            "      tt.textContent = it.t || '';\n" +
            "      t.appendChild(tt);\n" +
            "      if (it.s) {\n" +
            "        var ts = document.createElement('div');\n" +
            "        // ts.setAttribute('dir', 'ltr'); // 2026-10-15: معطّل — كان الرمز يظهر في غير مكانه مع الاختصار العربي\n" +
            "        // 2026-10-15: نفس اتجاه مربع الكتابة (عربي ← الرمز على يمين الكلمة، إنجليزي ← على يسارها)\n" +
            "        ts.setAttribute('dir', 'auto');\n" +
            "        ts.style.cssText = 'flex:none;max-width:45%;font-size:12px;opacity:.6;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;unicode-bidi:isolate;';\n" +
            "        ts.textContent = ((ctx && ctx.ch) || '/') + it.s;\n" +
            "        t.appendChild(ts);\n" +
            "      }\n" +
            "      var p = document.createElement('div');\n" +
            "      p.style.cssText = 'font-size:12px;opacity:.75;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;';\n" +
            "      p.textContent = String(it.x || '').replace(/\\s+/g, ' ');\n" +
            "      row.appendChild(t); row.appendChild(p);\n" +
            "      row.addEventListener('mousedown', function(e){ e.preventDefault(); e.stopPropagation(); idx = k; choose(); }, true);\n" +
            "      b.appendChild(row);\n" +
            "    })(i);\n" +
            "  }\n" +
            "  position();\n" +
            "  b.style.display = 'block';\n" +
            "  var cur = b.children[idx + 1];\n" +
            "  if (cur && cur.scrollIntoView) cur.scrollIntoView({ block: 'nearest' });\n" +
            "}\n" +
            "function update(){\n" +
            "  if (busy) return;\n" +
            "  if (!items.length) { hide(); return; }\n" +
            "  var c = getCtx();\n" +
            "  if (!c) { hide(); dismissed = null; return; }\n" +
            "  if (dismissed && dismissed.el === c.el && dismissed.start === c.start) { hide(); return; }\n" +
            "  dismissed = null;\n" +
            "  var prevQ = ctx ? ctx.q : null;\n" +
            "  ctx = c;\n" +
            "  list = match(c.q);\n" +
            "  if (!list.length) { hide(); return; }\n" +
            "  if (prevQ !== c.q || idx >= list.length) idx = 0;\n" +
            "  render();\n" +
            "}\n" +
            "function choose(){\n" +
            "  var it = list[idx], c = ctx;\n" +
            "  if (!it || !c) return;\n" +
            "  hide();\n" +
            "  busy = true;\n" +
            "  var text = String(it.x || '');\n" +
            "  if (c.kind === 'input') {\n" +
            "    try {\n" +
            "      var el = c.el, v = el.value;\n" +
            "      var proto = el.tagName === 'TEXTAREA' ? HTMLTextAreaElement.prototype : HTMLInputElement.prototype;\n" +
            "      var setter = Object.getOwnPropertyDescriptor(proto, 'value').set;\n" +
            "      setter.call(el, v.substring(0, c.start) + text + v.substring(c.end));\n" +
            "      var pos = c.start + text.length;\n" +
            "      try { el.setSelectionRange(pos, pos); } catch(x) {}\n" +
            "      el.dispatchEvent(new Event('input', { bubbles: true }));\n" +
            "    } catch(x) {}\n" +
            "    busy = false;\n" +
            "    return;\n" +
            "  }\n" +
            "  var root = c.el;\n" +
            "  try { root.focus(); } catch(x) {}\n" +
            "  var sel = window.getSelection();\n" +
            "  var r = document.createRange();\n" +
            "  try { r.setStart(c.node, c.start); r.setEnd(c.node, c.end); }\n" +
            "  catch(x) { busy = false; return; }\n" +
            "  sel.removeAllRanges(); sel.addRange(r);\n" +
            "  setTimeout(function(){\n" +
            "    try { document.execCommand('delete', false); } catch(x) {}\n" +
            "    setTimeout(function(){\n" +
            "      var done = false;\n" +
            "      try {\n" +
            "        var s2 = window.getSelection();\n" +
            "        var target = s2 && s2.anchorNode ? (s2.anchorNode.nodeType === 3 ? s2.anchorNode.parentElement : s2.anchorNode) : root;\n" +
            "        if (!target || !root.contains(target)) target = root;\n" +
            "        var dt = new DataTransfer();\n" +
            "        dt.setData('text/plain', text);\n" +
            "        var ev = new ClipboardEvent('paste', { clipboardData: dt, bubbles: true, cancelable: true });\n" +
            "        target.dispatchEvent(ev);\n" +
            "        done = ev.defaultPrevented;\n" +
            "      } catch(x) {}\n" +
            "      if (!done) { try { document.execCommand('insertText', false, text); } catch(x) {} }\n" +
            "      busy = false;\n" +
            "    }, 30);\n" +
            "  }, 30);\n" +
            "}\n" +
            "window.addEventListener('keydown', function(e){\n" +
            "  if (!visible() || e.isComposing) return;\n" +
            "  var k = e.key;\n" +
            "  if (k === 'ArrowDown') { idx = (idx + 1) % list.length; render(); }\n" +
            "  else if (k === 'ArrowUp') { idx = (idx - 1 + list.length) % list.length; render(); }\n" +
            "  else if ((k === 'Enter' || k === 'Tab') && !e.shiftKey && !e.ctrlKey && !e.altKey) { choose(); }\n" +
            "  else if (k === 'Escape') { dismissed = { el: ctx.el, start: ctx.start }; hide(); }\n" +
            "  else return;\n" +
            "  e.preventDefault(); e.stopPropagation();\n" +
            "  if (e.stopImmediatePropagation) e.stopImmediatePropagation();\n" +
            "}, true);\n" +
            "document.addEventListener('input', function(){ setTimeout(update, 0); }, true);\n" +
            "// محرر واتساب (Lexical) يكتب النص بنفسه ولا يُطلق حدث input، لذلك نفحص بعد كل مفتاح أيضاً\n" +
            "document.addEventListener('keyup', function(e){\n" +
            "  if (e.ctrlKey || e.altKey || e.metaKey) return;\n" +
            "  setTimeout(update, 0);\n" +
            "}, true);\n" +
            "document.addEventListener('mousedown', function(e){ if (box && !box.contains(e.target)) hide(); }, true);\n" +
            "window.addEventListener('blur', function(){ hide(); });\n" +
            "window.addEventListener('resize', function(){ if (visible()) position(); });\n" +
            "})();";
        private Point _dragStart;
        private ServiceButton _dragCandidate;
        private Panel _servicesHost;
        private Label _scrollUp;
        private Label _scrollDown;
        private int _servicesOffset;
        private const bool AllowSkipSignIn = false;
        private SignInPanel _signInPanel;
        private bool _signInSkipped;
        private bool _switchHooked;
        private bool _switchDialogOpen;
        private System.Windows.Forms.Timer _teamPullTimer;
        private System.Windows.Forms.Timer _teamPushTimer;
        private string _teamKey;
        private string _lastTeamFingerprint;
        private bool _applyingRemote;
        private bool _teamBusy;
        private bool _teamPulledOnce;
        private Panel _teamBanner;
        private Label _teamBannerLabel;
        private Button _btnTeamPull;
        private Button _btnTeamIgnore;
        private Button _btnTeamOk;
        private TeamSettings _pendingTeam;
        private TitleBar _titleBar;
        private bool _customFrame;
        /// <summary>
        /// Win32 message ids in decimal (WM_NCCALCSIZE is 0x0083). Handling WM_NCCALCSIZE lets a
        /// window shrink or remove its system frame, so the client area covers the whole window.
        /// </summary>
        private const int WM_NCCALCSIZE = 131;
        /// <summary>
        /// For WM_NCHITTEST, the value returned (one of the HT codes below) tells Windows what part
        /// of the window the point is over. HTCAPTION makes a press drag the window, and
        /// HTMAXBUTTON makes the point count as the maximize button.
        /// </summary>
        private const int WM_NCHITTEST = 132;
        private const int WM_NCMOUSEMOVE = 160;
        private const int WM_NCLBUTTONDOWN = 161;
        private const int WM_NCLBUTTONUP = 162;
        private const int WM_NCLBUTTONDBLCLK = 163;
        /// <summary>
        /// WM_NCMOUSELEAVE arrives only after TrackMouseEvent has been called with the non-client
        /// flag, and only once per such call.
        /// </summary>
        private const int WM_NCMOUSELEAVE = 674;
        private const int WM_ACTIVATE = 6;
        /// <summary>
        /// HTTOP, HTTOPLEFT and HTTOPRIGHT, returned from WM_NCHITTEST, let the user resize from
        /// the top edge and corners when no system frame is drawn there.
        /// </summary>
        private const int HTCLIENT = 1;
        private const int HTCAPTION = 2;
        private const int HTMAXBUTTON = 9;
        private const int HTTOP = 12;
        private const int HTTOPLEFT = 13;
        private const int HTTOPRIGHT = 14;
        private bool _fixingOrder;
        private Icon _appIcon;
        private Icon _badgeIcon;
        private bool _initErrorShown;
        private Panel _updateBanner;
        private Label _updateLabel;
        private Button _btnUpdateNow;
        private Button _btnUpdateLater;
        private ToolStripMenuItem _trayUpdateItem;
        private System.Windows.Forms.Timer _updateTimer;
        private System.Windows.Forms.Timer _updateIdleTimer;
        private System.Windows.Forms.Timer _updateFirstCheck;
        private Version _stagedVersion;
        private bool _updateBusy;
        private Version _bannerDismissedFor;
        private ReleaseInfo _manualRelease;
        private string _manualDismissed;
        private Panel _tipBanner;
        private Label _tipLabel;
        private string _tipKey;
        private ToolStripMenuItem _trayStatusItem;
        /// <summary>
        /// Top frame only, once per page. It catches keydown in the capture phase and only with
        /// Ctrl held and Alt and Meta up. It takes e.code, the physical key, so the combinations
        /// still match under a non-Latin layout. For example, Ctrl with Digit3 becomes 'Ctrl+3'.
        /// Other matches: Ctrl+Tab, Ctrl+Shift+Tab, Ctrl+Shift+K and Ctrl+L. Ctrl+Shift with a
        /// digit is not matched. Only matched keys are stopped and posted as
        /// 'asphub:key:'+combination; every other key reaches the page unchanged.
        /// </summary>
        private const string KeyForwardJs =
            "(function(){\n" +
            "if (window.top !== window || window.__asphubKeys) return; window.__asphubKeys = true;\n" +
            "document.addEventListener('keydown', function(e){\n" +
            "  if (!e.ctrlKey || e.altKey || e.metaKey) return;\n" +
            "  var k = null;\n" +
            "  if (!e.shiftKey && /^Digit[1-9]$/.test(e.code)) k = 'Ctrl+' + e.code.substring(5);\n" +
            "  else if (e.code === 'Tab') k = e.shiftKey ? 'Ctrl+Shift+Tab' : 'Ctrl+Tab';\n" +
            "  else if (e.shiftKey && e.code === 'KeyK') k = 'Ctrl+Shift+K';\n" +
            "  else if (!e.shiftKey && e.code === 'KeyL') k = 'Ctrl+L';\n" +
            "  if (!k) return;\n" +
            "  e.preventDefault(); e.stopPropagation();\n" +
            "  try { window.chrome.webview.postMessage('asphub:key:' + k); } catch(x) {}\n" +
            "}, true);\n" +
            "})();";
        /// <summary>
        /// In milliseconds, the same span as an input tick count is 5 × 60 × 1000 = 300000.
        /// </summary>
        private const int WaAutoRefreshIdleMinutes = 5;
        private System.Windows.Forms.Panel panelWorkspace;
        private System.Windows.Forms.Button btnWorkspace;
        private bool _alignQueued;
        /// <summary>
        /// A public const is copied into any assembly that uses it when that assembly is compiled,
        /// so changing this value needs those users rebuilt as well.
        /// </summary>
        public const string NoWorkspaceId = "__none__";
        private Font _workspaceFont;

        /// <summary>
        /// Fills DIAGRECT with the window's outer bounds in screen coordinates, so the struct needs
        /// the four-int left, top, right, bottom layout of a Win32 RECT. Width is right minus left:
        /// 100 and 900 give 800. When the call returns false, the values mean nothing.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out DIAGRECT r);

        /// <summary>
        /// Calls proc for every descendant window, including children of children, until proc
        /// returns false. The walk finishes before the call returns, so the delegate only needs to
        /// live for the length of the call.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr parent, DiagEnumProc proc, IntPtr lParam);

        /// <summary>
        /// CharSet.Unicode binds the wide version, which writes UTF-16 into sb. max should not
        /// exceed the builder's capacity. The result is the length without the terminator, 0 on
        /// failure, and longer names are cut to fit.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder sb, int max);

        /// <summary>
        /// True when the window and all its ancestors have the visible style; a window that is
        /// covered or off screen still counts as visible.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        /// <summary>
        /// Gives the parent of a child window, or the owner of an owned top-level window, and
        /// IntPtr.Zero when there is neither.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetParent(IntPtr hWnd);

        /// <summary>
        /// Returns an HRESULT, and enabled is valid only when it is 0. bool marshals as a 4-byte
        /// Win32 BOOL by default, which matches the native out value.
        /// </summary>
        [DllImport("dwmapi.dll")]
        private static extern int DwmIsCompositionEnabled(out bool enabled);

        /// <summary>
        /// Values are scaled for the system DPI, not the DPI of the monitor the window is on;
        /// GetSystemMetricsForDpi below takes the DPI as an argument.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        /// <summary>
        /// flags holds SWP_ bits. With SWP_NOMOVE or SWP_NOSIZE, the matching x, y or cx, cy are
        /// ignored. SWP_FRAMECHANGED makes Windows send WM_NCCALCSIZE again, so a changed frame
        /// size takes effect.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

        /// <summary>
        /// tme.cbSize must be set to the struct size before the call. Tracking is one-shot: after
        /// the leave message arrives, it must be requested again to get the next one.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool TrackMouseEvent(ref TRACKMOUSEEVENT tme);

        /// <summary>
        /// 96 means 100 % scaling, so the scale factor is dpi / 96; a 32 px size at 144 dpi becomes
        /// 48 px. The call returns 0 for an invalid handle.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetDpiForWindow(IntPtr hWnd);

        /// <summary>
        /// Like GetSystemMetrics but scaled to the given dpi, for example a frame width measured at
        /// the window's own DPI from GetDpiForWindow.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetSystemMetricsForDpi(int index, int dpi);

        /// <summary>
        /// True while the window is maximized.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool IsZoomed(IntPtr hWnd);

        /// <summary>
        /// Frees an HICON handle. Icon.FromHandle does not take ownership, so a handle from
        /// Bitmap.GetHicon stays allocated until this is called. Calling it while an Icon still
        /// wraps that handle leaves that Icon invalid.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr handle);

        /// <summary>
        /// plii.cbSize must be set before the call. dwTime is the tick count at the last keyboard
        /// or mouse input in this session, so idle time in ms is the current tick count minus
        /// dwTime, computed unsigned so wrap-around still works. For example, 905000 − 605000 =
        /// 300000 ms, five minutes.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
    }
}
