"""Yer tutucuların ortak yardımcısı: HTTP istek gövdesini okur.

.NET'in JsonContent'i (PostAsJsonAsync) gövdeyi uzunluk bildirmeden parça parça (chunked) gönderir;
http.server bunu kendisi çözmez.
"""


def oku(istek):
    if istek.headers.get("Transfer-Encoding", "").lower() != "chunked":
        return istek.rfile.read(int(istek.headers.get("Content-Length") or 0))
    parcalar = []
    while (boy := int(istek.rfile.readline().split(b";")[0].strip() or b"0", 16)) > 0:
        parcalar.append(istek.rfile.read(boy))
        istek.rfile.readline()
    istek.rfile.readline()
    return b"".join(parcalar)
