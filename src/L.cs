/*
 * Translates the text of the native file dialogs and the missing-WebView2 message into Arabic when
 * the language is Arabic. Callers pass the English text itself as the key. The wording at the call
 * site must match a key exactly, or it is shown in English.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace SelnoLor;

/// <summary>
/// Arabic text for the native dialogs; any other text is returned unchanged.
/// </summary>
static class L
{
    /// <summary>
    /// Language code read by T. Only "ar" turns translation on, and any other value leaves every
    /// string in English. It is mutable and shared by every caller.
    /// </summary>
    internal static string Lang = "en";
    /// <summary>
    /// Keys are the exact English strings, compared with the Dictionary default, which is ordinal
    /// and case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, string> Ar = new()
    {
        ["Choose a manuscript, or several files (photos of pages too) to make one book"] = "اختر مخطوطة، أو عدة ملفات (وصور صفحات أيضًا) لتصنع منها كتابًا واحدًا",
        ["Choose a voice recording"] = "اختر تسجيلًا للصوت",
        ["Choose music or ambience"] = "اختر موسيقى أو أجواء",
        ["Choose a cover picture"] = "اختر صورة الغلاف",
        ["Choose a folder for the chapter files"] = "اختر مجلدًا لملفات الفصول",
        ["Choose where to put the package folder"] = "اختر مكان مجلد التجميع",
        ["Choose the audiobook, video or e-book to send to your phone"] = "اختر الكتاب الصوتي أو الفيديو أو الكتاب الإلكتروني لإرساله إلى هاتفك",
        ["Save the whole book as one project file"] = "احفظ الكتاب كله في ملف مشروع واحد",
        ["Open a project file"] = "افتح ملف مشروع",
        ["Choose the original file of this book"] = "اختر الملف الأصلي لهذا الكتاب",
        ["Choose one or more files to add to this book"] = "اختر ملفًا أو أكثر لإضافته إلى هذا الكتاب",
        ["Choose a picture or a video for the backdrop"] = "اختر صورة أو فيديو للخلفية",
        ["Save the audiobook"] = "احفظ الكتاب الصوتي",
        ["Save the video"] = "احفظ الفيديو",
        ["Manuscripts"] = "المخطوطات",
        ["Audio"] = "الصوت",
        ["Pictures"] = "الصور",
        ["Pictures and videos"] = "الصور والفيديو",
        ["Project"] = "المشروع",
        ["All files"] = "كل الملفات",
        ["SelnoLor needs Microsoft Edge WebView2"] = "يحتاج SelnoLor إلى Microsoft Edge WebView2",
        ["Windows 10 and 11 normally have it. Install the free WebView2 Runtime from Microsoft (search for \"WebView2 Runtime\"), then open SelnoLor again."] = "يأتي عادةً مع Windows 10 و11. ثبّت WebView2 Runtime المجاني من Microsoft (ابحث عن «WebView2 Runtime»)، ثم افتح SelnoLor من جديد.",
        ["OK"] = "حسنًا",
    };

    /// <summary>
    /// Returns the Arabic entry when Lang is "ar" and the key exists, and s unchanged otherwise.
    /// For example, T("OK") gives Arabic only under "ar", while an unlisted string such as "Cancel"
    /// comes back as "Cancel" in either language.
    /// </summary>
    internal static string T(string s) => Lang == "ar" && Ar.TryGetValue(s, out var a) ? a : s;
}
