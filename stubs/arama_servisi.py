#!/usr/bin/env python3
"""İçtihat ve mevzuat arama servisinin (turk-ictihat-korpusu/arama_servisi.py) yer tutucusu.

Gerçek servis kararları ve mevzuatı anlam bazlı (vektör) indekslerle arar; bu yer tutucu aynı
uç noktaları (IctihatHttpServisi'nin çağırdıkları) bir korpus klasöründeki metin dosyaları
üzerinde ANAHTAR KELİME aramasıyla yanıtlar: sıralama, sorgu sözcüklerinin belgede geçme
oranına göredir. Korpus klasöründe indeks.json (kararların ve mevzuatın alanları) ve
indeksin gösterdiği metin dosyaları bulunur.

Ayrıca OpenAI uyumlu bir uç (GET /v1/models, POST /v1/chat/completions) sunar: yerel bir dil
modelinin yerine geçer, yanıtını aldığı mesajların metninden yanındaki claude.exe yer tutucusunun
kurallarıyla kurar.

Başlatma:  python3 stubs/arama_servisi.py --korpus tests/Oblelor.Tests/Veri/korpus [--port 8765]
(--korpus verilmezse betiğin durduğu klasör korpustur: uygulamanın "yerel" başlatması böyle çağırır.)
"""
import argparse, json, os, re, subprocess, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

import http_govdesi

CLAUDE = os.path.join(os.path.dirname(os.path.realpath(__file__)), "claude.exe")
KATLA = str.maketrans("ıİIŞşĞğÜüÖöÇçÂâÎîÛû", "iiissgguuooccaaiiuu")


def katla(metin):
    return str(metin or "").translate(KATLA).lower()


def sozcukler(sorgu):
    return [s for s in re.findall(r"\w+", katla(sorgu)) if len(s) >= 3]


class Korpus:
    def __init__(self, klasor):
        self.klasor = klasor
        with open(os.path.join(klasor, "indeks.json"), encoding="utf-8") as f:
            self.indeks = json.load(f)
        for kayit in self.indeks["kararlar"] + self.indeks["mevzuat"]:
            with open(os.path.join(klasor, kayit["dosya"]), encoding="utf-8") as f:
                kayit["_metin"] = f.read()
            kayit["_katli"] = katla(kayit["_metin"])

    def puan(self, kayit, terimler, hepsi):
        bulunan = [t for t in terimler if t in kayit["_katli"]]
        if not bulunan or (hepsi and len(bulunan) < len(terimler)):
            return 0.0
        return round(len(bulunan) / len(terimler), 3)

    @staticmethod
    def ozet(kayit, terimler):
        metin, katli = kayit["_metin"], kayit["_katli"]
        konum = min([katli.find(t) for t in terimler if t in katli] or [0])
        bas = max(0, konum - 80)
        return ("…" if bas else "") + re.sub(r"\s+", " ", metin[bas:bas + 300]).strip() + "…"

    def karar_satiri(self, kayit, terimler, skor):
        return {"kaynak": kayit["kaynak"], "mahkeme": kayit["mahkeme"], "esas_no": kayit["esas_no"],
                "karar_no": kayit["karar_no"], "tarih": kayit.get("tarih", ""), "ozet": self.ozet(kayit, terimler),
                "skor": skor}

    def kararlar(self, sorgu, kaynak, limit, hepsi, suzgec=lambda k: True):
        terimler = sozcukler(sorgu)
        adaylar = [k for k in self.indeks["kararlar"] if kaynak in ("", "tumu", k["kaynak"]) and suzgec(k)]
        puanli = [(self.puan(k, terimler, hepsi) if terimler else 1.0, k) for k in adaylar]
        puanli = sorted([p for p in puanli if p[0] > 0], key=lambda p: -p[0])[:limit]
        return [self.karar_satiri(k, terimler, p if terimler else None) for p, k in puanli]


class Istek(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    disable_nagle_algorithm = True
    korpus: Korpus = None

    def log_message(self, *_):
        pass

    def json(self, nesne, kod=200):
        govde = json.dumps(nesne, ensure_ascii=False).encode("utf-8")
        self.send_response(kod)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(govde)))
        self.end_headers()
        self.wfile.write(govde)

    def do_GET(self):
        adres = urlparse(self.path)
        yol, sorgu, k = adres.path.strip("/"), parse_qs(adres.query), self.korpus
        if yol == "saglik":
            return self.json({"durum": "hazir", "karar": len(k.indeks["kararlar"]), "mevzuat": len(k.indeks["mevzuat"])})
        if yol == "kaynaklar":
            return self.json({"karar_kaynaklari": k.indeks["kaynaklar"]})
        if yol == "mahkemeler":
            istenen = sorgu.get("kaynak", ["tumu"])[0]
            sonuc = {}
            for kaynak in k.indeks["kaynaklar"]:
                if istenen not in ("tumu", kaynak):
                    continue
                adlar = [x["mahkeme"] for x in k.indeks["kararlar"] if x["kaynak"] == kaynak]
                sonuc[kaynak] = [{"ad": ad, "ham": ad, "sayi": adlar.count(ad)} for ad in sorted(set(adlar))]
            return self.json(sonuc)
        if yol == "indeks/durum":
            semantik = k.indeks.get("semantik", [])
            satir = lambda a: {"anahtar": a, "ad": k.indeks["kaynaklar"].get(a, a.capitalize()), "parca": 1}
            return self.json({"hazir": bool(semantik), "hata": "" if semantik else "Hiçbir anlam indeksi yok.",
                              "kaynaklar": [satir(a) for a in semantik],
                              "eksik": [satir(a) for a in k.indeks["kaynaklar"] if a not in semantik]})
        if yol == "mevzuat/turler":
            turler = [m["tur"] for m in k.indeks["mevzuat"]]
            return self.json([{"ad": t, "sayi": turler.count(t)} for t in sorted(set(turler))])
        if yol == "v1/models":
            return self.json({"object": "list", "data": [{"id": m, "object": "model", "created": int(time.time())}
                                                        for m in ("ahg-yerel-buyuk", "ahg-yerel-kucuk")]})
        return self.json({"hata": "bilinmeyen uç"}, 404)

    def do_POST(self):
        yol, k = urlparse(self.path).path.strip("/"), self.korpus
        g = json.loads(http_govdesi.oku(self) or b"{}")
        limit = int(g.get("limit") or 20)
        if yol == "karar/ara":
            return self.json(k.kararlar(g.get("sorgu", ""), g.get("kaynak", "tumu"), limit, hepsi=True))
        if yol == "karar/semantik":
            kaynak = g.get("kaynak", "tumu")
            if kaynak not in ("tumu", *k.indeks.get("semantik", [])):
                return self.json([{"hata": f"'{kaynak}' kaynağı için anlam indeksi henüz yok."}])
            mahkemeler = [katla(m) for m in g.get("mahkemeler") or []] + ([katla(g["mahkeme"])] if g.get("mahkeme") else [])
            return self.json(k.kararlar(g.get("sorgu", ""), kaynak, limit, hepsi=False,
                                        suzgec=lambda x: not mahkemeler or any(m in katla(x["mahkeme"]) for m in mahkemeler)))
        if yol == "karar/suzgecli":
            return self.json(k.kararlar(g.get("sorgu", ""), g.get("kaynak", "tumu"), limit, hepsi=False, suzgec=lambda x: self.suzgec(x, g)))
        if yol == "karar/getir":
            kayit = next((x for x in k.indeks["kararlar"] if x["esas_no"] == g.get("esas_no") and x["karar_no"] == g.get("karar_no")
                          and g.get("kaynak") in ("tumu", "", x["kaynak"])), None)
            return self.json({"metin": kayit["_metin"] if kayit else ""})
        if yol == "mevzuat/ara":
            return self.json(self.mevzuat_ara(g, limit))
        if yol == "mevzuat/getir":
            kayit = next((m for m in k.indeks["mevzuat"] if m["dosya"] == g.get("dosya_yolu")), None)
            return self.json({"metin": kayit["_metin"] if kayit else ""})
        if yol == "v1/chat/completions":
            return self.json(self.sohbet(g))
        return self.json({"hata": "bilinmeyen uç"}, 404)

    @staticmethod
    def suzgec(kayit, g):
        mahkemeler = [katla(m) for m in g.get("mahkemeler") or []]
        esas_yil, esas_sira = kayit["esas_no"].split("/")
        karar_yil, karar_sira = kayit["karar_no"].split("/")
        yil = int(karar_yil)
        return ((not mahkemeler or any(m in katla(kayit["mahkeme"]) for m in mahkemeler))
                and (not g.get("baslangic_yil") or yil >= int(g["baslangic_yil"]))
                and (not g.get("bitis_yil") or yil <= int(g["bitis_yil"]))
                and all(not g.get(a) or str(g[a]) == d for a, d in
                        (("esas_yil", esas_yil), ("esas_sira", esas_sira), ("karar_yil", karar_yil), ("karar_sira", karar_sira))))

    def mevzuat_ara(self, g, limit):
        terimler, kapsam, tur = sozcukler(g.get("sorgu", "")), g.get("kapsam", "baslik"), g.get("tur", "")
        sonuc = []
        for m in self.korpus.indeks["mevzuat"]:
            if tur and m["tur"] != tur or not terimler:
                continue
            baslikta = all(t in katla(m["baslik"] + " " + m["numara"]) for t in terimler)
            metinde = all(t in m["_katli"] for t in terimler)
            if baslikta and kapsam != "metin" or metinde and kapsam in ("metin", "otomatik"):
                satir = {a: m.get(a, "") for a in ("baslik", "tur", "numara", "kabul_tarihi", "rg_tarihi", "rg_no")}
                satir.update(dosya_yolu=m["dosya"], ozet=Korpus.ozet(m, terimler),
                             eslesme=None if baslikta else "metin: " + Korpus.ozet(m, terimler)[:120])
                sonuc.append(satir)
        return sonuc[:limit]

    @staticmethod
    def sohbet(g):
        """OpenAI uyumlu yanıt: içerik, mesajların metninden claude.exe yer tutucusunun kurallarıyla kurulur."""
        istem = "\n\n".join(str(m.get("content") or "") for m in g.get("messages") or [])
        yanit = subprocess.run([sys.executable, CLAUDE, "-p"], input=istem, capture_output=True,
                               text=True, encoding="utf-8").stdout.strip()
        return {"id": "yerel-1", "object": "chat.completion", "model": g.get("model", ""),
                "choices": [{"index": 0, "finish_reason": "stop", "message": {"role": "assistant", "content": yanit}}]}


def main():
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("--port", type=int, default=8765)
    ap.add_argument("--korpus", default=os.path.dirname(os.path.abspath(__file__)),
                    help="indeks.json ve metin dosyalarını taşıyan klasör (varsayılan: betiğin klasörü)")
    a = ap.parse_args()
    Istek.korpus = Korpus(a.korpus)
    ThreadingHTTPServer.request_queue_size = 64
    sunucu = ThreadingHTTPServer(("127.0.0.1", a.port), Istek)
    print(f"Arama servisi yer tutucusu http://127.0.0.1:{a.port}/ adresinde", flush=True)
    sunucu.serve_forever()


if __name__ == "__main__":
    main()
