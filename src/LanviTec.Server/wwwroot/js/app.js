// The web interface in its plainest form: it signs in (first setup, user name and password, or
// the desktop key that the Studio hands it) and shows the data of the chosen page from the API.
const sayfalar = {
  "kj/canli": "/api/kj/sablonlar", "medya": "/api/medya", "listeler": "/api/listeler",
  "haber-bandi": "/api/bant", "yayin": "/api/yayin/durum",
};
const uygulamalar = { kj: "kj/canli", medya: "medya", yayin: "yayin" };

// Asked by the Studio before it closes; nothing here is left unsaved.
window.selvabexAyrilmaUyarisi = () => "";

async function api(yol, govde) {
  const r = await fetch(yol, govde === undefined ? {} :
    { method: "POST", headers: { "Content-Type": "application/json" }, body: JSON.stringify(govde) });
  return { ok: r.ok, veri: await r.json().catch(() => null) };
}

async function basla() {
  if (window.selvabexMasaustuAnahtari)
    await api("/api/giris/masaustu", { anahtar: window.selvabexMasaustuAnahtari });
  const oturum = (await api("/api/oturum")).veri;
  if (!oturum.girisYapildi) return girisFormu(oturum.ilkKurulumGerekli);
  document.getElementById("giris").hidden = true;
  const sayfa = location.hash.replace(/^#\//, "")
    || uygulamalar[new URLSearchParams(location.search).get("uygulama")] || "yayin";
  document.getElementById("menu").replaceChildren(...Object.keys(sayfalar).map(s => {
    const a = document.createElement("a");
    a.href = "#/" + s; a.textContent = s; a.style.marginRight = "1em";
    return a;
  }), document.createTextNode(oturum.kullaniciAdi));
  const cevap = await api(sayfalar[sayfa] || sayfalar.yayin);
  document.getElementById("icerik").textContent = JSON.stringify(cevap.veri, null, 2);
}

function girisFormu(kurulum) {
  const form = document.getElementById("giris");
  form.hidden = false;
  form.adSoyad.hidden = !kurulum;
  document.getElementById("baslik").textContent = kurulum ? "İlk kurulum: yönetici hesabı" : "Giriş";
  form.onsubmit = async e => {
    e.preventDefault();
    const veri = Object.fromEntries(new FormData(form));
    const cevap = await api(kurulum ? "/api/kurulum" : "/api/giris", veri);
    document.getElementById("hata").textContent = cevap.ok ? "" : cevap.veri?.hata ?? "";
    if (cevap.ok) basla();
  };
}

window.addEventListener("hashchange", basla);
basla();
