// Turns a click on a WhatsApp link into telmetor://whatsapp?phone=…&text=…, which TelmeTor opens.
(function () {
  function toTelmetor(href) {
    var url;
    try { url = new URL(href, location.href); } catch (e) { return null; }
    var phone = null, text = url.searchParams.get('text');
    var host = url.hostname.replace(/^www\./, '');
    if (url.protocol === 'whatsapp:') {
      phone = url.searchParams.get('phone');
    } else if (host === 'wa.me') {
      phone = url.pathname.split('/').filter(Boolean)[0] || null;
    } else if ((host === 'api.whatsapp.com' || host === 'web.whatsapp.com') && url.pathname.replace(/\/$/, '') === '/send') {
      phone = url.searchParams.get('phone');
    }
    phone = (phone || '').replace(/[^\d+]/g, '');
    if (!phone) return null;
    return 'telmetor://whatsapp?phone=' + encodeURIComponent(phone) + (text ? '&text=' + encodeURIComponent(text) : '');
  }
  document.addEventListener('click', function (e) {
    if (e.defaultPrevented || e.button !== 0) return;
    var a = e.target && e.target.closest ? e.target.closest('a[href]') : null;
    if (!a) return;
    var target = toTelmetor(a.getAttribute('href'));
    if (!target) return;
    e.preventDefault();
    e.stopPropagation();
    location.href = target;
  }, true);
})();
