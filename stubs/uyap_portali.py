#!/usr/bin/env python3
"""UYAP Avukat Portalı (avukat.uyap.gov.tr) yer tutucusu.

Gerçek portal bu makineden erişilemediği için Oblelor.Uyap servislerinin çağırdığı
.ajx/.uyap uç noktalarını 127.0.0.1 üzerinde, komut satırında verilen JSON veri
dosyasından yanıtlar: dosyalar, borçlular ve sorgu kayıtları, evraklar, duruşmalar,
safahat, tahsilat, birimler, kurumlar, talep türleri ve sorgu bakiyesi; talep evrakını
gelen talep bilgilerinden UDF olarak kurar, imzalı gönderilen talebi imzasını doğrulayıp
dosyanın evraklarına ekler. İsteğin alanlarına göre
süzer, sorgu ücretini bakiyeden düşer. Oturum çerezi olmayan istek 401 (.ajx) ya da
giriş sayfası (.uyap indirmeleri) alır; çerez, giriş zincirinde (/, web1.uyap,
login.uyap) e-imzası doğrulanan oturuma verilir.

Başlatma:  python3 stubs/uyap_portali.py --port 8790 --veri veri.json
Uygulama:  AHG_UYAP_ADRESI=http://127.0.0.1:8790/
"""
import argparse, base64, io, json, os, secrets, subprocess, tempfile, threading, zipfile
from email.parser import BytesParser
from email.policy import HTTP
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs, unquote, quote

# EImzaIstemcisi.GirisImzasiAsync'in imzalattığı sabit giriş metni.
GIRIS_METNI = base64.b64decode(
    "QWRhbGV0IEJha2FubMSxxJ/EsSBCaWxnaSDEsMWfbGVtIEdlbmVsIE3DvGTDvHJsw7zEn8O8IHRhcmFmxLFuZGFuIGdlbGnFn3RpcmlsZW4g"
    "dXlndWxhbWF5YSBlLWltemEgZ2lyacWfIHlhcG1hayBpc3RpeW9ydW0u")
GIRIS_SAYFASI = ("<!DOCTYPE html><html><head><title>UYAP Avukat Portal</title></head><body>"
                 "Oturumunuz sona erdi. Lütfen e-imza ile giriş yapın.</body></html>").encode("utf-8")
SORGU_YOLLARI = {
    "borclu_bilgileri_goruntule_mernis.ajx": "mernis",
    "borclu_bilgileri_goruntule_sgk_sskCalisaniBilgileri.ajx": "sgk",
    "borclu_bilgileri_goruntule_egm_brd.ajx": "egm",
    "borclu_bilgileri_goruntule_takbis.ajx": "takbis",
    "borclu_bilgileri_goruntule_banka.ajx": "banka",
}
KATLA = str.maketrans("ıİIŞşĞğÜüÖöÇç", "iiissgguuoocc")


def katla(metin):
    return str(metin or "").translate(KATLA).lower()


def tarih(metin):
    for bicim in ("%d.%m.%Y %H:%M:%S", "%d.%m.%Y %H:%M", "%d.%m.%Y", "%Y-%m-%d %H:%M:%S", "%Y-%m-%d"):
        try:
            return datetime.strptime(str(metin), bicim)
        except ValueError:
            pass
    return None


def udf(metin):
    """Düz metinden imzasız bir UDF (zip içinde content.xml) kurar."""
    govde = str(metin).replace("]]>", "]]]]><![CDATA[>")
    xml = ('<?xml version="1.0" encoding="UTF-8" ?>\n<template format_id="1.8"><content><![CDATA['
           + govde + ']]></content><properties><pageFormat mediaSizeName="1" /></properties>'
           '<elements resolver="hvl-default"><paragraph><content startOffset="0" length="'
           + str(len(govde)) + '" /></paragraph></elements></template>')
    akis = io.BytesIO()
    with zipfile.ZipFile(akis, "w", zipfile.ZIP_DEFLATED) as z:
        z.writestr("content.xml", xml)
    return akis.getvalue()


def imza_dogrula(imza, metin=GIRIS_METNI):
    """İmzanın (DER ya da base64) metin üzerinde geçerli bir ayrık CMS imzası olduğunu openssl ile denetler."""
    if isinstance(imza, str):
        try:
            imza = base64.b64decode(imza, validate=True)
        except ValueError:
            return False
    with tempfile.TemporaryDirectory() as k:
        yol_imza, yol_metin = os.path.join(k, "imza.der"), os.path.join(k, "metin")
        open(yol_imza, "wb").write(imza)
        open(yol_metin, "wb").write(metin)
        sonuc = subprocess.run(["openssl", "cms", "-verify", "-binary", "-inform", "DER", "-in", yol_imza,
                                "-content", yol_metin, "-noverify", "-out", os.devnull], capture_output=True)
        return sonuc.returncode == 0


class Portal:
    def __init__(self, veri):
        self.veri = veri
        self.kilit = threading.Lock()
        self.oturumlar = {}  # çerez -> "anonim" | "imzali" | "acik"
        self.gonderilenler = veri.setdefault("gonderilenTalepler", [])

    def dosya(self, dosya_id):
        dosya_id = str(dosya_id).strip('"')
        return next((d for d in self.veri.get("dosyalar", []) if str(d["dosyaId"]) == dosya_id), None)

    def birim(self, birim_id):
        return next((b for b in self.veri.get("birimler", []) if str(b["birimId"]) == str(birim_id)), None)

    def dosya_satiri(self, d):
        b = self.birim(d.get("birimId")) or {}
        return {"dosyaId": d["dosyaId"], "dosyaNo": f'{d["dosyaYil"]}/{d["dosyaSira"]}', "birimId": d.get("birimId"),
                "birimAdi": b.get("birimAdi", ""), "dosyaTur": d.get("dosyaTur", ""), "dosyaTurKod": d.get("dosyaTurKod", ""),
                "dosyaDurum": "Kapalı" if d.get("kapali") else "Açık", "dosyaDurumKod": 1 if d.get("kapali") else 0,
                "dosyaAcilisTarihi": d.get("acilisTarihi", ""), "taraflar": d.get("taraflar", "")}

    # --- giriş zinciri ---------------------------------------------------------------
    def giris_sayfasi(self, istek):
        cerez = secrets.token_hex(16)
        with self.kilit:
            self.oturumlar[cerez] = "anonim"
        return istek.yanit(200, GIRIS_SAYFASI, "text/html; charset=utf-8", cerez)

    def web1(self, istek, sorgu):
        imza, tx = sorgu.get("signature", [""])[0], sorgu.get("txId", [""])[0]
        if istek.cerez not in self.oturumlar:
            return istek.json({"success": False, "message": "Oturum bulunamadı; giriş sayfasından başlayın."})
        if not tx or not imza_dogrula(imza):
            return istek.json({"success": False, "message": "E-imza doğrulanamadı."})
        with self.kilit:
            self.oturumlar[istek.cerez] = "imzali"
        return istek.json({"success": True})

    def login(self, istek, _):
        if self.oturumlar.get(istek.cerez) not in ("imzali", "acik"):
            return istek.json({"errorCode": "PRTL_GNL_100001", "error": "İmza doğrulanmadan oturum açılamaz."})
        if self.veri.get("sozlesmeOnayiBekliyor"):
            return istek.json({"errorCode": "PRTL_GNL_100032", "error": "Kullanım sözleşmesi onaylanmalı."})
        with self.kilit:
            self.oturumlar[istek.cerez] = "acik"
        return istek.json({})

    def kullanici(self, istek, _):
        return istek.json(self.veri.get("kullanici", {}))

    # --- birimler ve dosyalar -------------------------------------------------------
    def yargi_birimleri(self, istek, g):
        return istek.json(self.veri.get("yargiBirimleri", {}).get(str(g.get("yargiTuru")), []))

    def mahkemeler(self, istek, g):
        return istek.json([{"birimId": b["birimId"], "birimAdi": b["birimAdi"]} for b in self.veri.get("birimler", [])
                           if str(b.get("yargiTuru")) == str(g.get("yargiTuru")) and str(b.get("yargiBirimi")) == str(g.get("yargiBirimi"))])

    def dosya_ara(self, istek, g):
        dosyalar = [d for d in self.veri.get("dosyalar", []) if str(d.get("birimId")) == str(g.get("birimId"))]
        if int(g.get("dosyaYil") or 0) > 0:  # yıl/sıra ile tek dosya
            dosyalar = [d for d in dosyalar if int(d["dosyaYil"]) == int(g["dosyaYil"]) and int(d["dosyaSira"]) == int(g.get("dosyaSira", 0))]
            return istek.json([[self.dosya_satiri(d) for d in dosyalar], len(dosyalar)])
        kapali = bool(int(g.get("dosyaKapaliMi") or 0))
        dosyalar = [d for d in dosyalar if bool(d.get("kapali")) == kapali]
        boy, sayfa = int(g.get("pageSize") or 50), max(1, int(g.get("pageNumber") or 1))
        parca = dosyalar[(sayfa - 1) * boy: sayfa * boy]
        return istek.json([[self.dosya_satiri(d) for d in parca], len(dosyalar)])

    def borclular(self, istek, g):
        d = self.dosya(g.get("dosyaId")) or {}
        return istek.json([{k: v for k, v in b.items() if k != "sorgular"} for b in d.get("borclular", [])])

    def borclu_sorgusu(self, istek, g, tur):
        d = self.dosya(g.get("d")) or {}
        borclu = next((b for b in d.get("borclular", []) if str(b.get("kisiKurumId")) == str(g.get("kkid"))), None)
        if borclu is None:
            return istek.json({"hasError": True, "sorguSonucDVO": "Borçlu bu dosyada bulunamadı."})
        with self.kilit:
            ucret = float(self.veri.get("sorguUcreti", 0))
            if float(self.veri.get("bakiye", 0)) < ucret:
                return istek.json({"hasError": True, "sorguSonucDVO": "Sorgu bakiyeniz yetersiz."})
            self.veri["bakiye"] = round(float(self.veri.get("bakiye", 0)) - ucret, 2)
        return istek.json({"hasError": False, "sorguSonucDVO": borclu.get("sorgular", {}).get(tur, "Kayıt bulunamadı.")})

    def durusmalar(self, istek, g):
        bas, bit = tarih(g.get("baslangicTarih")), tarih(g.get("bitisTarih"))
        secilen = [r for r in self.veri.get("durusmalar", [])
                   if bas and bit and tarih(r.get("tarihSaat")) and bas.date() <= tarih(r["tarihSaat"]).date() <= bit.date()]
        return istek.json({"durusmaList": secilen})

    def evraklar(self, istek, g):
        d = self.dosya(g.get("dosyaId")) or {}
        gizle = ("metin", "icerikB64")
        liste = [{k: v for k, v in e.items() if k not in gizle} for e in d.get("evraklar", [])]
        return istek.json({"tumEvraklar": {"dosyaEvraklari": liste}})

    def evrak_indir(self, istek, sorgu):
        d = self.dosya(sorgu.get("dosyaId", [""])[0]) or {}
        evrak_id = sorgu.get("evrakId", [""])[0]
        tumu = d.get("evraklar", []) + [ek for e in d.get("evraklar", []) for ek in e.get("ekEvrakListesi", [])]
        evrak = next((e for e in tumu if str(e.get("evrakId")) == evrak_id), None)
        if evrak is None:
            return istek.yanit(404, "Evrak bulunamadı".encode("utf-8"), "text/plain; charset=utf-8")
        icerik = base64.b64decode(evrak["icerikB64"]) if "icerikB64" in evrak else udf(evrak.get("metin", ""))
        return istek.yanit(200, icerik, "application/octet-stream")

    def bakiye(self, istek, _):
        return istek.json({"sorguBakiye": self.veri.get("bakiye", 0)})

    def dosya_kontrol(self, istek, g):
        return istek.json({"ucretAlinacakDosyaSayisi": (self.dosya(g.get("dosyaId")) or {}).get("ucretAlinacakDosyaSayisi", 0)})

    def safahat(self, istek, g):
        return istek.json((self.dosya(g.get("dosyaId")) or {}).get("safahat", []))

    def tahsilat(self, istek, g):
        d = self.dosya(g.get("dosyaId")) or {}
        return istek.json({"tahsilatList": d.get("tahsilatList", []), "reddiyatList": d.get("reddiyatList", [])})

    # --- talepler ve gönderim ----------------------------------------------------------
    def maas_parametreleri(self, istek, _):
        return istek.json(self.veri.get("calismaDurumlari", []))

    def taraf_rolleri(self, istek, g):
        """islemTuru 71 (maaş haczi) yalnızca üçüncü şahısları (işverenleri) döndürür."""
        roller = (self.dosya(g.get("dosyaId")) or {}).get("tarafRolleri", [])
        return istek.json([r for r in roller if str(g.get("islemTuru")) != "71" or "Şahıs" in r.get("rol", "")])

    def talep_listesi(self, istek, g):
        return istek.json(self.veri.get("talepTurleri", {}).get(str(g.get("talepGrupKodu")), []))

    def talep_evraki(self, istek, g):
        """Talep evrakını gelen talep bilgilerinden kurar (UDF)."""
        d = self.dosya(g.get("dosyaId"))
        if d is None:
            return istek.json({"errorCode": "DOSYA_YOK", "error": "Dosya bulunamadı."}, 400)
        borclu = next((b for b in d.get("borclular", []) if str(b.get("kisiKurumId")) == str(g.get("kisiKurumId"))), {})
        kisi = borclu.get("kisiTumDVO") or borclu.get("kurumDVO") or {}
        ad = " ".join(filter(None, [kisi.get("adi"), kisi.get("soyadi"), kisi.get("kurumAdi")]))
        satirlar = [(self.birim(d.get("birimId")) or {}).get("birimAdi", "") + "'NE", "", f"Dosya No: {g.get('dosyaNo')}", f"Borçlu: {ad}", ""]
        talepler = json.loads(g.get("talepBilgileri") or "[]")
        for t in talepler:
            satirlar.append(t.get("talepAdi", ""))
            satirlar += [f"{a['title']}: {t.get(a['id'], '')}" for a in t.get("fields", [])]
        kisa = (talepler[0].get("talepKisaAdi") if talepler else "Talep").replace(" ", "_")
        ad_ = f"{str(g.get('dosyaNo')).replace('/', '_')}_{kisa}.udf"
        return istek.yanit(200, udf("\n".join(satirlar)), "application/octet-stream",
                           ek={"Content-Disposition": "attachment; filename*=UTF-8''" + quote(ad_)})

    def gonder(self, istek, alanlar, dosyalar):
        """İmzalı talep evrakını kabul eder: imza content.xml üzerinde doğrulanır, evrak dosyaya eklenir."""
        d = self.dosya(alanlar.get("dosyaId"))
        imzali = next((icerik for _, icerik in dosyalar if self.imzali_udf(icerik)), None)
        if d is None or imzali is None:
            return istek.json({"errorCode": "AVK_TLP_001", "error": "İmzalı talep evrakı bulunamadı ya da imza geçersiz."})
        with self.kilit:
            evrak_id = f"G{len(self.gonderilenler) + 1}"
            self.gonderilenler.append(dict(alanlar, evrakId=evrak_id, dosyaAdi=dosyalar[0][0]))
            d.setdefault("evraklar", []).append({
                "evrakId": evrak_id, "tur": alanlar.get("evrakTuru", ""), "aciklama": ", ".join(
                    t.get("talepAdi", "") for t in json.loads(alanlar.get("talepBilgileri") or "[]")),
                "gonderenYerKisi": " ".join(filter(None, [self.veri.get("kullanici", {}).get(k) for k in ("adi", "soyadi")])),
                "sistemeGonderildigiTarih": datetime.now().strftime("%d.%m.%Y %H:%M"),
                "icerikB64": base64.b64encode(imzali).decode()})
        return istek.json({"evrakId": evrak_id, "message": f"Talebiniz {evrak_id} evrak numarasıyla dosyaya gönderildi."})

    @staticmethod
    def imzali_udf(icerik):
        try:
            with zipfile.ZipFile(io.BytesIO(icerik)) as z:
                return imza_dogrula(z.read("sign.sgn"), z.read("content.xml"))
        except (zipfile.BadZipFile, KeyError):
            return False

    # --- kurum / kişi raporu ------------------------------------------------------------
    def kurum_sorgula(self, istek, g):
        return istek.json([{"kisiKurumID": k["kisiKurumID"], "kurumAdi": k["kurumAdi"]} for k in self.veri.get("kurumlar", [])
                           if (g.get("vergiNo") and k.get("vergiNo") == g["vergiNo"]) or (g.get("mersisNo") and k.get("mersisNo") == g["mersisNo"])])

    @staticmethod
    def taraf_mi(r, g):
        if int(g.get("tarafTuru", 0)) == 1:
            return any(g.get(a) and r.get(a) == g[a] for a in ("vergiNo", "mersisNo")) or \
                (g.get("kurumAdi") and katla(g["kurumAdi"]) in katla(r.get("adi")))
        return (g.get("tcKimlikNo") and r.get("tcKimlikNo") == g["tcKimlikNo"]) or \
            (g.get("adi") and katla(f'{g.get("adi")} {g.get("soyadi", "")}'.strip()) in katla(r.get("adi")))

    def taraf_ara(self, istek, g):
        """Tarafın dosyaları; bu portal sürümü toplam kayıt sayısını vermez, yalnızca sayfayı döndürür."""
        secilen = [d for d in self.veri.get("dosyalar", [])
                   if any(self.taraf_mi(r, g) for r in d.get("tarafRolleri", []))
                   and str((self.birim(d.get("birimId")) or {}).get("yargiTuru")) == str(g.get("birimTuru2"))
                   and bool(d.get("kapali")) == bool(int(g.get("dosyaDurumKod") or 0))]
        boy, sayfa = int(g.get("pageSize") or 100), max(1, int(g.get("pageNumber") or 1))
        return istek.json([[self.dosya_satiri(d) for d in secilen[(sayfa - 1) * boy: sayfa * boy]]])

    def taraf_bilgileri(self, istek, g):
        return istek.json([{k: r.get(k, "") for k in ("rol", "kisiKurum", "adi", "vekil")}
                           for r in (self.dosya(g.get("dosyaId")) or {}).get("tarafRolleri", [])])

    def hesap(self, istek, g):
        return istek.json((self.dosya(g.get("dosyaId")) or {}).get("hesap", []))

    def ayrinti(self, istek, g):
        return istek.json((self.dosya(g.get("dosyaId")) or {}).get("ayrinti", {}))

    def kurum_ara(self, istek, sorgu):
        ad = katla(base64.b64decode(unquote(sorgu.get("kurumAdi", [""])[0])).decode("utf-8"))
        return istek.json([{"kisiKurumID": k["kisiKurumID"], "kurumAdi": k["kurumAdi"]}
                           for k in self.veri.get("kurumlar", []) if ad and ad in katla(k["kurumAdi"])])


class Istek(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # bağlantı açık kalır; her yanıt Content-Length taşır
    disable_nagle_algorithm = True
    portal: Portal = None
    JSON_UCLARI = {
        "login.uyap": "login", "kullanici_bilgileri.uyap": "kullanici", "avukatKisiselBilgileriSorgula.ajx": "kullanici",
        "yargiBirimleriSorgula_brd.ajx": "yargi_birimleri", "avukat_mahkemeleri_sorgula.ajx": "mahkemeler",
        "search_phrase_detayli.ajx": "dosya_ara", "dosya_borclu_list.ajx": "borclular",
        "avukat_durusma_sorgula_brd.ajx": "durusmalar", "list_dosya_evraklar.ajx": "evraklar",
        "ws_sorgu_bakiyesi.ajx": "bakiye", "ws_sorgu_dosya_kontrolu_brd.ajx": "dosya_kontrol",
        "dosya_safahat_bilgileri_brd.ajx": "safahat", "dosya_tahsilat_reddiyat_bilgileri_brd.ajx": "tahsilat",
        "getMaasHacziParams_brd.ajx": "maas_parametreleri", "getDosyaTarafListesiWithTarafRol.ajx": "taraf_rolleri",
        "getPortalAvukatTalepList.ajx": "talep_listesi", "getIcraTalepEvrakHazirla.uyap": "talep_evraki",
        "kurumSorgula.ajx": "kurum_sorgula", "search_phrase_taraf_detayli.ajx": "taraf_ara",
        "dosya_taraf_bilgileri_brd.ajx": "taraf_bilgileri", "dosya_hesap_bilgileri.ajx": "hesap",
        "dosyaAyrintiBilgileri_brd.ajx": "ayrinti",
    }
    OTURUMSUZ = {"login.uyap"}

    def log_message(self, *_):
        pass

    @property
    def cerez(self):
        for parca in (self.headers.get("Cookie") or "").split(";"):
            ad, _, deger = parca.strip().partition("=")
            if ad == "JSESSIONID":
                return deger
        return None

    def oturum_acik(self):
        return self.portal.oturumlar.get(self.cerez) == "acik"

    def yanit(self, kod, govde, tur, cerez=None, ek=None):
        self.send_response(kod)
        self.send_header("Content-Type", tur)
        for ad, deger in (ek or {}).items():
            self.send_header(ad, deger)
        self.send_header("Content-Length", str(len(govde)))
        if cerez:
            self.send_header("Set-Cookie", f"JSESSIONID={cerez}; Path=/; HttpOnly")
        self.end_headers()
        self.wfile.write(govde)

    def json(self, nesne, kod=200):
        return self.yanit(kod, json.dumps(nesne, ensure_ascii=False).encode("utf-8"), "application/json; charset=utf-8")

    def do_GET(self):
        adres = urlparse(self.path)
        yol, sorgu = adres.path.lstrip("/"), parse_qs(adres.query)
        if yol == "":
            return self.portal.giris_sayfasi(self)
        if yol == "web1.uyap":
            return self.portal.web1(self, sorgu)
        if not self.oturum_acik():
            return self.yanit(200 if yol.endswith(".uyap") else 401, GIRIS_SAYFASI, "text/html; charset=utf-8")
        if yol == "download_document_brd.uyap":
            return self.portal.evrak_indir(self, sorgu)
        if yol == "kurumAutoSearch.ajx":
            return self.portal.kurum_ara(self, sorgu)
        return self.yanit(404, b"", "text/plain")

    def do_POST(self):
        yol = urlparse(self.path).path.lstrip("/")
        uzunluk = int(self.headers.get("Content-Length") or 0)
        ham = self.rfile.read(uzunluk) if uzunluk else b""
        if yol not in self.OTURUMSUZ and not self.oturum_acik():
            return self.yanit(401, GIRIS_SAYFASI, "text/html; charset=utf-8")
        if yol == "avukatIcraTalepEvrakiGonder.ajx":
            mesaj = BytesParser(policy=HTTP).parsebytes(b"Content-Type: " + self.headers["Content-Type"].encode() + b"\r\n\r\n" + ham)
            parcalar = [(p.get_param("name", header="content-disposition"), p.get_filename(), p.get_payload(decode=True))
                        for p in mesaj.iter_parts()]
            return self.portal.gonder(self, {ad: icerik.decode("utf-8") for ad, dosya, icerik in parcalar if dosya is None},
                                      [(dosya, icerik) for _, dosya, icerik in parcalar if dosya is not None])
        try:
            govde = json.loads(ham.decode("utf-8")) if ham.strip().startswith(b"{") else {}
        except ValueError:
            govde = {}
        if yol in SORGU_YOLLARI:
            return self.portal.borclu_sorgusu(self, govde, SORGU_YOLLARI[yol])
        if yol in self.JSON_UCLARI:
            return getattr(self.portal, self.JSON_UCLARI[yol])(self, govde)
        return self.yanit(404, b"", "text/plain")


def main():
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("--port", type=int, default=8790)
    ap.add_argument("--veri", required=True, help="portal verisinin JSON dosyası")
    a = ap.parse_args()
    with open(a.veri, encoding="utf-8") as f:
        Istek.portal = Portal(json.load(f))
    ThreadingHTTPServer.request_queue_size = 64
    sunucu = ThreadingHTTPServer(("127.0.0.1", a.port), Istek)
    print(f"UYAP portalı yer tutucusu http://127.0.0.1:{a.port}/ adresinde", flush=True)
    sunucu.serve_forever()


if __name__ == "__main__":
    main()
