/*
 * Builds one prompt for a petition or a legal opinion, sends it once to the injected provider and
 * returns the cleaned reply. IstemKur appends sections in a fixed order: the task line and
 * plain-text rule, the subject, the facts, numbered sources under a character budget, at most
 * three style samples, and then the rules. Style samples are excluded from the source budget.
 */
using System.Text;
using Oblelor.Ictihat;

namespace Oblelor.Yapayzeka;

/// <summary>
/// Toplanan kaynakları kullanarak asıl belgeyi (dilekçe veya hukuki mütalaa) üretir.
///
/// Üretim tek geçişlidir: kaynaklar önceden toplanmıştır ve istem bir kez gönderilir.
/// </summary>
public sealed class BelgeUretici
{
	/// <summary>Tek bir kaynağın prompt'a girecek azami uzunluğu.</summary>
	const int KaynakBasinaAzamiKarakter = 12_000;

	/// <summary>Tüm kaynakların toplam azami uzunluğu.</summary>
	const int ToplamAzamiKarakter = 150_000;

	/// <summary>Tek bir üslup örneğinin azami uzunluğu.</summary>
	const int UslupOrnegiAzamiKarakter = 9_000;

	readonly IYapayzekaSaglayici _saglayici;

	public BelgeUretici(IYapayzekaSaglayici saglayici)
	{
		_saglayici = saglayici;
	}

	/// <param name="kaynaklar">Belgenin dayanağı olarak verilecek resmi kaynaklar (kararlar, mevzuat).</param>
	/// <param name="uslupOrnekleri">
	/// Avukatın kendi yazdığı belgeler. Yalnızca yazım TARZI için verilir;
	/// içerik olarak kullanılmaz ve dayanak da sayılmaz. Bunu <paramref name="kaynaklar"/>
	/// ile karıştırmak, modelin başkasının olayını metne sokmasına yol açabilir.
	/// </param>
	public async Task<string> UretAsync(BelgeTuru tur, string konu, string olayOrgusu,
		IReadOnlyCollection<Kaynak> kaynaklar, CancellationToken ct = default,
		IReadOnlyCollection<Kaynak>? uslupOrnekleri = null)
	{
		string istem = IstemKur(tur, konu, olayOrgusu, kaynaklar, uslupOrnekleri);
		// The provider's raw reply passes through MarkdownTemizleyici before it is returned. Only
		// the provider call receives the cancellation token.
		return MarkdownTemizleyici.Temizle(await _saglayici.UretAsync(istem, ct));
	}

	/// <summary>
	/// The method is static and touches no instance state, so a prompt can be built without a
	/// provider. kaynaklar must be non-null because its Count is read, but uslupOrnekleri may be
	/// null.
	/// </summary>
	public static string IstemKur(BelgeTuru tur, string konu, string olayOrgusu,
		IReadOnlyCollection<Kaynak> kaynaklar, IReadOnlyCollection<Kaynak>? uslupOrnekleri = null)
	{
		StringBuilder istem = new StringBuilder();

		// Any value other than Dilekce gets the opinion wording, both here and in the section list
		// further down.
		istem.AppendLine(tur == BelgeTuru.Dilekce
			? "Türk hukukunda uzman bir avukat olarak bir DİLEKÇE yaz."
			: "Türk hukukunda uzman bir avukat olarak bir HUKUKİ MÜTALAA yaz.");
		istem.AppendLine("Çıktı DÜZ METİN olmalı: Markdown kullanma (**, ##, -, ``` gibi işaretler yazma); başlıkları büyük harfle, maddeleri numarayla ver.");
		istem.AppendLine();
		istem.AppendLine($"KONU: {konu}");
		istem.AppendLine();
		istem.AppendLine("OLAY ÖRGÜSÜ / TALEP:");
		istem.AppendLine(olayOrgusu);
		istem.AppendLine();
		if (kaynaklar.Count > 0)
		{
			istem.AppendLine("KAYNAKLAR (yalnızca bunlara dayan):");
			int sira = 1;
			// For example, take 14 sources of exactly 12,000 characters. The first 12 fit whole
			// and leave 6,000. The 13th is cut to 6,000 plus the marker, whose length pushes the
			// budget below zero. At the 14th source the check stops the loop and reports 14 - 14 +
			// 1 = 1 skipped source.
			int kalanKarakter = ToplamAzamiKarakter;
			foreach (Kaynak k in kaynaklar)
			{
				if (kalanKarakter <= 0)
				{
					istem.AppendLine();
					istem.AppendLine($"[... {kaynaklar.Count - sira + 1} kaynak daha var ama uzunluk " +
						"sınırı nedeniyle eklenmedi ...]");
					break;
				}

				string metin = Kisalt(k.Metin, Math.Min(KaynakBasinaAzamiKarakter, kalanKarakter));
				kalanKarakter -= metin.Length;
				istem.AppendLine();
				// sira advances only after a source is written, so at the break it is the 1-based
				// index of the first skipped source.
				istem.AppendLine($"--- Kaynak {sira++}: {k.Kunye} ---");
				istem.AppendLine(metin);
			}
			istem.AppendLine();
		}

		// A null or empty collection skips both this section and the style rules. Each of the at
		// most three samples is capped on its own, apart from the source budget.
		if (uslupOrnekleri is { Count: > 0 })
		{
			istem.AppendLine("AVUKATIN KENDİ YAZDIĞI ÖRNEK BELGELER (yalnızca ÜSLUP için):");
			int sira = 1;
			foreach (Kaynak ornek in uslupOrnekleri.Take(3))
			{
				istem.AppendLine();
				istem.AppendLine($"--- Üslup örneği {sira++}: {ornek.Kunye} ---");
				istem.AppendLine(Kisalt(ornek.Metin, UslupOrnegiAzamiKarakter));
			}
			istem.AppendLine();
		}

		istem.AppendLine("KURALLAR:");
		istem.AppendLine("- Yalnızca yukarıda verilen kaynaklara atıf yap. Kaynaklarda olmayan bir karara, esas/karar numarasına veya mevzuat maddesine ATIF UYDURMA.");
		istem.AppendLine("- Bir hususu desteklemek için elinde kaynak yoksa bunu açıkça belirt (\"bu konuda sunulan kaynaklarda bir karar bulunmamaktadır\").");
		istem.AppendLine("- Türk hukuk yazım geleneğine ve resmi dilekçe biçimine uy.");
		istem.AppendLine(tur == BelgeTuru.Dilekce
			? "- Bölümler: mahkeme başlığı, taraflar, konu, açıklamalar, hukuki sebepler, deliller, netice-i talep."
			: "- Bölümler: sorulan hukuki mesele, olayın hukuki nitelendirilmesi, ilgili mevzuat, içtihat değerlendirmesi, sonuç ve kanaat.");
		istem.AppendLine("- Doğrudan belgenin kendisini yaz; ön açıklama veya sonuç yorumu ekleme.");
		if (uslupOrnekleri is { Count: > 0 })
		{
			istem.AppendLine("- ÜSLUP: Belge, yukarıdaki örnek belgeleri yazan avukatın elinden çıkmış gibi olmalı. Örneklerdeki hitap biçimini, bölüm başlıklarını ve sırasını, cümle kuruluşunu ve uzunluğunu, madde/numaralandırma düzenini, kapanış cümlesini ve imza bloğunu (ad, unvan, 'Davacı Vekili' gibi) birebir izle.");
			istem.AppendLine("- Örnek belgelerin OLAYLARINA, taraflarına ve atıflarına DAYANMA; onlar yalnızca yazım tarzı içindir. İçerik için yalnızca olay örgüsü ve KAYNAKLAR geçerlidir.");
		}

		return istem.ToString();
	}

	/// <summary>
	/// Returns the text unchanged when it fits. Otherwise it keeps the first azami characters and
	/// appends a marker, so the result exceeds azami by the marker's length.
	/// </summary>
	static string Kisalt(string metin, int azami)
	{
		if (metin.Length <= azami)
			return metin;

		return metin[..azami] + "\n[... kaynak metni kısaltıldı ...]";
	}
}
