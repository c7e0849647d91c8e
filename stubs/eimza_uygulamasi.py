#!/usr/bin/env python3
"""Adalet Bakanlığı yerel e-imza uygulamasının yer tutucusu (http://localhost:5975/api/v1/signature/).

Gerçek uygulama kartı sürücüsüyle okur; bu yer tutucu stubs/kart_kur.sh'nin kurduğu softhsm2
"kartını" kullanır: sertifikayı kart klasöründen listeler, PIN'i belirteçte oturum açarak denetler
ve gelen base64Content'in ayrık CMS imzasını kartın anahtarıyla (openssl) üretir. Hatalar
uygulamanın biçimindedir: metadata.STATUS = "ERROR", MESSAGE.

Başlatma:  python3 stubs/eimza_uygulamasi.py --kart ~/.ahg-kart [--port 5975]
"""
import argparse, base64, json, os, subprocess, tempfile, uuid

import http_govdesi
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

KUTUPHANE = "/usr/lib/softhsm/libsofthsm2.so"


class Kart:
    def __init__(self, klasor):
        self.klasor = klasor
        self.sertifika = os.path.join(klasor, "sertifika.pem")
        self.anahtar = os.path.join(klasor, "anahtar.pem")
        os.environ["SOFTHSM2_CONF"] = os.path.join(klasor, "softhsm2.conf")
        alanlar = self.openssl("x509", "-in", self.sertifika, "-noout", "-subject", "-issuer", "-startdate", "-enddate",
                               "-fingerprint", "-sha1", "-nameopt", "utf8,sep_comma_plus_space").decode("utf-8")
        bilgi = dict(satir.split("=", 1) for satir in alanlar.splitlines() if "=" in satir)
        self.kimlik = bilgi["sha1 Fingerprint"].replace(":", "").lower()
        self.bilgi = {"certificateId": self.kimlik, "subject": bilgi["subject"].strip(), "issuer": bilgi["issuer"].strip(),
                      "notBefore": self.tarih(bilgi["notBefore"]), "notAfter": self.tarih(bilgi["notAfter"]), "valid": True}

    @staticmethod
    def openssl(*argumanlar):
        return subprocess.run(["openssl", *argumanlar], capture_output=True, check=True).stdout

    @staticmethod
    def tarih(openssl_tarihi):
        from datetime import datetime
        return datetime.strptime(openssl_tarihi.strip(), "%b %d %H:%M:%S %Y %Z").strftime("%Y-%m-%d %H:%M:%S")

    def pin_dogru(self, pin):
        sonuc = subprocess.run(["pkcs11-tool", "--module", KUTUPHANE, "--login", "--pin", str(pin), "--list-objects"],
                               capture_output=True)
        return sonuc.returncode == 0

    def imzala(self, icerik):
        with tempfile.TemporaryDirectory() as k:
            girdi = os.path.join(k, "icerik")
            open(girdi, "wb").write(icerik)
            return self.openssl("cms", "-sign", "-binary", "-in", girdi, "-signer", self.sertifika, "-inkey", self.anahtar,
                                "-md", "sha256", "-outform", "DER", "-nosmimecap")


class Istek(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # bağlantı açık kalır; her yanıt Content-Length taşır
    disable_nagle_algorithm = True
    kart: Kart = None

    def log_message(self, *_):
        pass

    def json(self, nesne):
        govde = json.dumps(nesne, ensure_ascii=False).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(govde)))
        self.end_headers()
        self.wfile.write(govde)

    def hata(self, mesaj):
        return self.json({"metadata": {"STATUS": "ERROR", "MESSAGE": mesaj}})

    def do_GET(self):
        if self.path.rstrip("/").endswith("/api/v1/signature/getCertificates"):
            return self.json({"metadata": {"STATUS": "OK"},
                              "data": [{"terminal": "SoftHSM (AHG Kart)", "certificates": [self.kart.bilgi]}]})
        self.send_error(404)

    def do_POST(self):
        if not self.path.rstrip("/").endswith("/api/v1/signature/sign"):
            return self.send_error(404)
        try:
            emir = json.loads(http_govdesi.oku(self) or b"{}")
            icerik = base64.b64decode(emir.get("base64Content") or "", validate=True)
        except ValueError:
            return self.hata("İstek çözümlenemedi.")
        if emir.get("certId") != self.kart.kimlik:
            return self.hata("Sertifika bulunamadı.")
        if not self.kart.pin_dogru(emir.get("pin", "")):
            return self.hata("PIN hatalı.")
        imza = self.kart.imzala(icerik)
        return self.json({"metadata": {"STATUS": "OK"},
                          "data": {"signedData": base64.b64encode(imza).decode(), "txId": str(uuid.uuid4())}})


def main():
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("--port", type=int, default=5975)
    ap.add_argument("--kart", required=True, help="stubs/kart_kur.sh'nin kurduğu kart klasörü")
    a = ap.parse_args()
    Istek.kart = Kart(os.path.abspath(a.kart))
    ThreadingHTTPServer.request_queue_size = 64
    sunucu = ThreadingHTTPServer(("127.0.0.1", a.port), Istek)
    print(f"E-imza uygulaması yer tutucusu http://localhost:{a.port}/api/v1/signature/ adresinde", flush=True)
    sunucu.serve_forever()


if __name__ == "__main__":
    main()
