/*
 * Holds every user-facing string of the app in English, French and Arabic in one static table, and
 * serves that text in two ways. Code asks for a string through T, which picks the column for the
 * current language at the moment of the call and fills in any {0}-style placeholders. Markup reads
 * the same text from the application resources, under keys made of "L." plus the table key. Apply
 * rewrites all of those entries on each language change. Apply is also the only writer of the
 * current language and culture, so T, IsRtl and Culture reflect the last Apply call, or English
 * (United States) before the first one.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace Transfero
{
    /// <summary>
    /// Static, so the whole process shares one language state: no instance is passed around, and a
    /// change made by Apply is seen at once by every caller of T, IsRtl and Culture. The table is
    /// built when the type is first touched, and the collection initializer adds entries one at a
    /// time. Two entries with the same key would therefore throw during type initialization and
    /// leave every member of Loc unusable, so each new key must be unique across the whole table.
    /// Every entry must also supply all three columns, since the tuple type has no optional slots.
    /// </summary>
    public static class Loc
    {
        /// <summary>
        /// Two-letter code of the active language. The private setter leaves Apply as the only
        /// writer, and Apply only ever stores "en", "fr" or "ar", so the switch in T and the test
        /// in IsRtl never see any other value. It starts as "en", which is why T returns English
        /// text before Apply has run at all.
        /// </summary>
        public static string Lang { get; private set; } = "en";
        /// <summary>
        /// Culture matching Lang, for callers that format dates, numbers or sizes in the chosen
        /// language. Apply only stores it here and does not set the thread's CurrentCulture or
        /// CurrentUICulture. Formatting that does not pass this value explicitly, including
        /// string.Format inside T, keeps using the thread's own culture. GetCultureInfo returns a
        /// cached, read-only instance, so callers cannot change it in place.
        /// </summary>
        public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("en-US");
        /// <summary>
        /// Computed on each read rather than stored, so it can never disagree with Lang. Right
        /// after Apply("ar") it is true, and after Apply("fr") or an unknown code that falls back
        /// to English it is false. Arabic is the only right-to-left language in the table, so
        /// adding another one means extending this test as well as the tuple.
        /// </summary>
        public static bool IsRtl => Lang == "ar";

        /// Translations per key: (en, fr, ar)
        private static readonly Dictionary<string, (string en, string fr, string ar)> Strings = new() {
        { "app.name",            ("Transfero", "Transfero", "Transfero") }, { "status.waiting",      ("Waiting for device", "En attente de l'appareil", "في انتظار الجهاز") },
        { "status.connecting",   ("Connecting…", "Connexion…", "جارٍ الاتصال…") }, { "status.refreshing",   ("refreshing…", "actualisation…", "جارٍ التحديث…") },
        { "status.counts",       ("{0} photos · {1} videos", "{0} photos · {1} vidéos", "{0} صورة · {1} فيديو") }, { "status.disconnected", ("Disconnected — showing cached library", "Déconnecté — bibliothèque en cache", "غير متصل — عرض النسخة المحفوظة") },
        { "search.hint",         ("Search  (Ctrl+F)", "Rechercher  (Ctrl+F)", "بحث  (Ctrl+F)") }, { "header.exportAll",    ("Export all", "Tout exporter", "تصدير الكل") },
        { "tip.export",          ("Export to this PC (Ctrl+E)", "Exporter vers ce PC (Ctrl+E)", "التصدير إلى هذا الكمبيوتر (Ctrl+E)") }, { "tip.exportOffline", ("Reconnect your iPhone to export", "Rebranchez votre iPhone pour exporter", "أعد توصيل الآيفون للتصدير") }, { "tip.theme",     ("Switch theme", "Changer de thème", "تبديل المظهر") },
        { "tip.settings",        ("Settings", "Paramètres", "الإعدادات") },
        { "seg.all",             ("All", "Tout", "الكل") }, { "seg.photos", ("Photos", "Photos", "الصور") }, { "seg.videos", ("Videos", "Vidéos", "الفيديوهات") },
        { "sort.newest",         ("Newest", "Récent", "الأحدث") }, { "sort.oldest", ("Oldest", "Ancien", "الأقدم") },
        { "sort.largest",        ("Largest", "Volumineux", "الأكبر") }, { "sort.smallest", ("Smallest", "Léger", "الأصغر") },
        { "group.largest",       ("Largest first", "Plus volumineux d'abord", "الأكبر أولاً") }, { "group.smallest",  ("Smallest first", "Plus légers d'abord", "الأصغر أولاً") },
        { "group.items",         ("{0} items", "{0} éléments", "{0} عنصرًا") }, { "group.item",      ("1 item", "1 élément", "عنصر واحد") },
        { "connect.title1",      ("Connect your iPhone", "Connectez votre iPhone", "وصّل الآيفون") }, { "connect.hint1", ("Plug your iPhone into this PC using a USB cable — detection is automatic.", "Branchez votre iPhone à ce PC avec un câble USB — la détection est automatique.", "وصّل الآيفون بهذا الكمبيوتر عبر كابل USB — سيتم اكتشافه تلقائيًا.") },
        { "connect.title2",      ("iPhone detected", "iPhone détecté", "تم اكتشاف الآيفون") }, { "connect.hint2", ("Windows can't talk to it yet.\nUnlock your iPhone and tap “Trust This Computer” — we'll keep trying.", "Windows ne peut pas encore communiquer avec lui.\nDéverrouillez votre iPhone et touchez « Se fier » — nous réessayons automatiquement.", "لا يستطيع ويندوز الاتصال به بعد.\nافتح قفل الآيفون واضغط على «الوثوق بهذا الكمبيوتر» — سنواصل المحاولة.") },
        { "connect.title3",      ("Almost there", "On y est presque", "اقتربنا من الانتهاء") }, { "connect.hint3", ("Your iPhone was found but couldn't be read.\nUnlock it and tap “Trust” — we'll continue automatically.", "Votre iPhone a été détecté mais n'a pas pu être lu.\nDéverrouillez-le et touchez « Se fier » — nous continuons automatiquement.", "تم العثور على الآيفون لكن تعذّرت قراءته.\nافتح قفله واضغط «الوثوق» — سنكمل تلقائيًا.") },
        { "connect.s1",          ("Plug in your iPhone", "Branchez votre iPhone", "وصّل الآيفون") }, { "connect.s1d", ("Use a USB data cable — charging-only cables won't work.", "Utilisez un câble USB de données — un câble de charge seule ne suffit pas.", "استخدم كابل USB لنقل البيانات — كابلات الشحن فقط لا تعمل.") },
        { "connect.s2",          ("Unlock it and tap “Trust”", "Déverrouillez-le et touchez « Se fier »", "افتح القفل واضغط «الوثوق»") }, { "connect.s2d", ("The “Trust This Computer” prompt appears on your iPhone screen.", "L'invite « Se fier à cet ordinateur » s'affiche sur l'écran de votre iPhone.", "يظهر طلب «الوثوق بهذا الكمبيوتر» على شاشة الآيفون.") },
        { "connect.s3",          ("Your library opens automatically", "Votre photothèque s'ouvre automatiquement", "تُفتح مكتبتك تلقائيًا") }, { "connect.s3d", ("Photos and videos, ready to browse and export.", "Photos et vidéos, prêtes à parcourir et à exporter.", "الصور والفيديوهات جاهزة للتصفح والتصدير.") },
        { "connect.titleBlocked", ("iPhone found — but blocked by Windows", "iPhone détecté — mais bloqué par Windows", "تم العثور على الآيفون — لكنه محظور في ويندوز") }, { "connect.hintBlocked", ("Your iPhone is plugged in, but its USB device is disabled in Windows,\nso no application can see it. Click below to enable it — Windows will ask for permission.", "Votre iPhone est branché, mais son périphérique USB est désactivé dans Windows,\ndonc aucune application ne peut le voir. Cliquez ci-dessous pour l'activer — Windows demandera une autorisation.", "الآيفون موصول، لكن جهاز USB الخاص به معطّل في ويندوز،\nلذا لا يمكن لأي تطبيق رؤيته. اضغط أدناه لتفعيله — سيطلب ويندوز الإذن.") }, { "connect.fixUsb", ("Enable my iPhone", "Activer mon iPhone", "تفعيل الآيفون") },
        { "toast.usbFixing", ("Enabling your iPhone — please accept the Windows prompt…", "Activation de votre iPhone — acceptez l'invite Windows…", "جارٍ تفعيل الآيفون — يرجى قبول طلب ويندوز…") }, { "toast.usbFixDeclined", ("Permission was declined — your iPhone stays disabled in Windows.", "L'autorisation a été refusée — votre iPhone reste désactivé dans Windows.", "تم رفض الإذن — سيبقى الآيفون معطّلاً في ويندوز.") },
        { "loading.reading",     ("Reading your iPhone library…", "Lecture de votre bibliothèque iPhone…", "جارٍ قراءة مكتبة الآيفون…") }, { "loading.found", ("Reading your iPhone library…  {0} items found", "Lecture de la bibliothèque…  {0} éléments trouvés", "جارٍ قراءة المكتبة…  تم العثور على {0} عنصرًا") },
        { "loading.firstTime",   ("First connection takes a moment — next time it's instant.", "La première connexion prend un moment — la prochaine sera instantanée.", "الاتصال الأول يستغرق لحظات — وسيكون فوريًا في المرات القادمة.") },
        { "loading.previews",    ("Preparing previews…", "Préparation des aperçus…", "جارٍ تجهيز المعاينات…") }, { "loading.previewsN", ("Preparing previews…  {0} / {1}", "Préparation des aperçus…  {0} / {1}", "جارٍ تجهيز المعاينات…  {0} / {1}") },
        { "loading.previewsPct", ("Previews {0}%  ·  {1} left", "Aperçus {0}%  ·  {1} restants", "المعاينات {0}%  ·  متبقٍ {1}") },
        { "loading.previewsHint", ("Loads in the background — you can browse and export now.", "Chargement en arrière-plan — vous pouvez déjà parcourir et exporter.", "يتم التحميل في الخلفية — يمكنك التصفح والتصدير الآن.") },
        { "loading.previewsFull", ("Preparing previews (full quality)…  {0} / {1}", "Préparation des aperçus (pleine qualité)…  {0} / {1}", "جارٍ تجهيز المعاينات (جودة كاملة)…  {0} / {1}") },
        { "status.scanning",     ("scanning…", "analyse…", "جارٍ الفحص…") }, { "filters.clear", ("Clear filters", "Effacer les filtres", "مسح عوامل التصفية") },
        { "tip.clearFilters",    ("Show everything (Esc)", "Tout afficher (Échap)", "عرض كل شيء (Esc)") },
        { "empty.noResults",     ("No results", "Aucun résultat", "لا توجد نتائج") }, { "empty.noResultsSub", ("Nothing matches “{0}”. Try a file name, month, or file type.", "Rien ne correspond à « {0} ». Essayez un nom de fichier, un mois ou un type.", "لا شيء يطابق «{0}». جرّب اسم ملف أو شهرًا أو نوع ملف.") },
        { "empty.noVideos",      ("No videos found", "Aucune vidéo trouvée", "لا توجد فيديوهات") }, { "empty.noPhotos", ("No photos found", "Aucune photo trouvée", "لا توجد صور") },
        { "empty.tryFilter",     ("Try another filter.", "Essayez un autre filtre.", "جرّب عامل تصفية آخر.") }, { "empty.noMedia", ("No memories available yet", "Aucun souvenir disponible", "لا توجد ذكريات بعد") },
        { "empty.noMediaSub",    ("Connect your iPhone to begin.", "Connectez votre iPhone pour commencer.", "وصّل الآيفون للبدء.") },
        { "sel.count",           ("{0} selected", "{0} sélectionné(s)", "{0} محدد") }, { "sel.selectAll", ("Select all", "Tout sélectionner", "تحديد الكل") },
        { "sel.clear",           ("Clear", "Effacer", "إلغاء") }, { "sel.export", ("Export", "Exporter", "تصدير") },
        { "tip.selectAll",       ("Select everything currently shown (Ctrl+A)", "Sélectionner tout ce qui est affiché (Ctrl+A)", "تحديد كل ما هو معروض (Ctrl+A)") }, { "tip.clearSel", ("Clear selection (Esc)", "Effacer la sélection (Échap)", "إلغاء التحديد (Esc)") },
        { "ctx.preview",         ("Preview", "Aperçu", "معاينة") }, { "ctx.select", ("Select / deselect", "Sélectionner / désélectionner", "تحديد / إلغاء التحديد") },
        { "ctx.exportItem",      ("Export this item…", "Exporter cet élément…", "تصدير هذا العنصر…") },
        { "preview.loading",     ("Loading…", "Chargement…", "جارٍ التحميل…") }, { "preview.counter", ("{0} of {1}", "{0} sur {1}", "{0} من {1}") },
        { "preview.video",       ("Video", "Vidéo", "فيديو") }, { "preview.photo", ("Photo", "Photo", "صورة") }, { "preview.playVideo", ("Play video", "Lire la vidéo", "تشغيل الفيديو") },
        { "preview.saveToPc",    ("Save to PC", "Enregistrer sur le PC", "حفظ على الكمبيوتر") }, { "tip.saveToPc", ("Copy this file to your export folder", "Copier ce fichier dans votre dossier d'export", "نسخ هذا الملف إلى مجلد التصدير") }, { "preview.retry", ("Try again", "Réessayer", "إعادة المحاولة") },
        { "preview.cantDisplay", ("This file couldn't be displayed.", "Ce fichier n'a pas pu être affiché.", "تعذّر عرض هذا الملف.") }, { "preview.loadFailed", ("Couldn't load this photo.\nMake sure your iPhone is unlocked and connected.", "Impossible de charger cette photo.\nVérifiez que votre iPhone est déverrouillé et connecté.", "تعذّر تحميل هذه الصورة.\nتأكد أن الآيفون غير مقفل ومتصل.") }, { "preview.loadFailedFull", ("Couldn't load the full-quality photo — showing the preview.", "Impossible de charger la pleine qualité — aperçu affiché.", "تعذّر تحميل الجودة الكاملة — يتم عرض المعاينة.") },
        { "preview.downloadingVideo", ("Downloading video ({0})…", "Téléchargement de la vidéo ({0})…", "جارٍ تنزيل الفيديو ({0})…") }, { "preview.videoFailed", ("Couldn't download the video.\nMake sure your iPhone is unlocked and connected.", "Impossible de télécharger la vidéo.\nVérifiez que votre iPhone est déverrouillé et connecté.", "تعذّر تنزيل الفيديو.\nتأكد أن الآيفون غير مقفل ومتصل.") },
        { "export.title",         ("Export {0} items", "Exporter {0} éléments", "تصدير {0} عنصرًا") }, { "export.title1", ("Export “{0}”", "Exporter « {0} »", "تصدير «{0}»") },
        { "export.scope.selection", ("your selection", "votre sélection", "التحديد الحالي") }, { "export.scope.shown", ("everything currently shown", "tout ce qui est affiché", "كل ما هو معروض حاليًا") },
        { "export.breakdown",     ("{0} photos · {1} videos — {2}", "{0} photos · {1} vidéos — {2}", "{0} صورة · {1} فيديو — {2}") }, { "export.destination", ("DESTINATION", "DESTINATION", "الوجهة") }, { "export.choose", ("Choose…", "Choisir…", "اختيار…") },
        { "export.organize",      ("ORGANIZE FILES", "ORGANISATION", "تنظيم الملفات") },
        { "export.keepTogether",  ("Keep together", "Tout ensemble", "معًا") }, { "export.oneFolder", ("One folder", "Un seul dossier", "مجلد واحد") }, { "export.photosVideos", ("Photos & Videos", "Photos et vidéos", "صور وفيديوهات") },
        { "export.twoFolders",    ("Two folders", "Deux dossiers", "مجلدان") }, { "export.byMonth", ("By month", "Par mois", "حسب الشهر") }, { "export.monthFolders", ("2026-08, 2026-07…", "2026-08, 2026-07…", "…2026-08، 2026-07") },
        { "export.format",        ("FORMAT", "FORMAT", "التنسيق") }, { "export.convertHeic", ("Convert HEIC photos to JPEG (opens anywhere, quality 92)", "Convertir les photos HEIC en JPEG (lisible partout, qualité 92)", "تحويل صور HEIC إلى JPEG (تُفتح في أي مكان، جودة 92)") },
        { "export.skipLive",      ("Skip Live Photo video clips (keeps only the photo)", "Ignorer les clips Live Photo (conserve uniquement la photo)", "تخطي مقاطع Live Photo (يحتفظ بالصورة فقط)") },
        { "export.zip",           ("Pack everything into a single .zip file", "Tout regrouper dans un seul fichier .zip", "ضغط كل شيء في ملف \u200E.zip واحد") },
        { "export.now",           ("Export now", "Exporter maintenant", "تصدير الآن") },
        { "export.exporting",     ("Exporting your media…", "Export de vos médias…", "جارٍ تصدير الوسائط…") }, { "export.progress", ("{0} / {1}", "{0} / {1}", "{0} / {1}") },
        { "export.eta",           ("about {0} left", "environ {0} restant", "متبقٍ حوالي {0}") }, { "export.cancel", ("Cancel", "Annuler", "إلغاء") }, { "export.complete", ("Export complete", "Export terminé", "اكتمل التصدير") },
        { "export.finished",      ("Export finished", "Export terminé (partiel)", "انتهى التصدير") }, { "export.cancelled", ("Export cancelled", "Export annulé", "تم إلغاء التصدير") },
        { "export.doneFiles",     ("{0} files exported", "{0} fichiers exportés", "تم تصدير {0} ملفًا") }, { "export.doneFile", ("{0} file exported", "{0} fichier exporté", "تم تصدير {0} ملف") },
        { "export.skipped",       ("{0} Live Photo clips skipped", "{0} clips Live Photo ignorés", "تم تخطي {0} من مقاطع Live Photo") }, { "export.failedN", ("{0} couldn't be exported", "{0} n'ont pas pu être exportés", "تعذّر تصدير {0}") },
        { "export.folder",        ("Folder: {0}", "Dossier : {0}", "المجلد: {0}") }, { "export.zipFile", ("ZIP: {0}", "ZIP : {0}", "ZIP: {0}") },
        { "export.openFolder",    ("Open folder", "Ouvrir le dossier", "فتح المجلد") }, { "export.done", ("Done", "Terminé", "تم") },
        { "settings.title",       ("Settings", "Paramètres", "الإعدادات") }, { "settings.close", ("Close", "Fermer", "إغلاق") },
        { "settings.appearance",  ("APPEARANCE", "APPARENCE", "المظهر") },
        { "settings.light",       ("Light", "Clair", "فاتح") }, { "settings.dark", ("Dark", "Sombre", "داكن") },
        { "settings.language",    ("LANGUAGE", "LANGUE", "اللغة") },
        { "settings.exportDefaults", ("EXPORT DEFAULTS", "EXPORT PAR DÉFAUT", "إعدادات التصدير الافتراضية") }, { "settings.defHeic", ("Convert HEIC to JPEG by default", "Convertir HEIC en JPEG par défaut", "تحويل HEIC إلى JPEG افتراضيًا") }, { "settings.defSkipLive", ("Skip Live Photo clips by default", "Ignorer les clips Live Photo par défaut", "تخطي مقاطع Live Photo افتراضيًا") },
        { "settings.shortcuts",  ("KEYBOARD SHORTCUTS", "RACCOURCIS CLAVIER", "اختصارات لوحة المفاتيح") },
        { "settings.about",      ("ABOUT", "À PROPOS", "حول") }, { "settings.aboutText", ("Transfero — transfer your iPhone photos and videos to your PC, without iTunes.\nRead-only access: nothing is ever written to or deleted from your iPhone, and nothing leaves this PC.", "Transfero — transférez les photos et vidéos de votre iPhone vers votre PC, sans iTunes.\nAccès en lecture seule : rien n'est jamais écrit ni supprimé sur votre iPhone, et rien ne quitte ce PC.", "Transfero — انقل صور وفيديوهات الآيفون إلى الكمبيوتر دون iTunes.\nوصول للقراءة فقط: لا يُكتب أو يُحذف أي شيء من جهازك، ولا يغادر أي ملف هذا الكمبيوتر.") },
        { "month.unknown",       ("Unknown date", "Date inconnue", "تاريخ غير معروف") },
        { "sc.selectAll",        ("Select everything currently shown", "Sélectionner tout ce qui est affiché", "تحديد كل ما هو معروض") }, { "sc.export", ("Open the export dialog", "Ouvrir la fenêtre d'export", "فتح نافذة التصدير") },
        { "sc.search",           ("Search the library", "Rechercher dans la bibliothèque", "البحث في المكتبة") }, { "sc.nav", ("Previous / next item in preview", "Élément précédent / suivant en aperçu", "العنصر السابق / التالي في المعاينة") },
        { "sc.esc",              ("Close dialogs, clear search or selection", "Fermer, effacer la recherche ou la sélection", "إغلاق النوافذ أو مسح البحث والتحديد") }, { "sc.rightClick", ("Right-click", "Clic droit", "زر الفأرة الأيمن") },
        { "sc.rightClickDesc",   ("Quick actions on any photo or video", "Actions rapides sur une photo ou vidéo", "إجراءات سريعة على أي صورة أو فيديو") },

        // Landing page
        { "welcome.eyebrow",  ("TRANSFERO — SIMPLE. FAST. CONNECTED.", "TRANSFERO — SIMPLE. RAPIDE. CONNECTÉ.", "Transfero — بسيط. سريع. متصل.") },
        { "welcome.hero",     ("Your iPhone experience,\nbeautifully organized.", "Votre expérience iPhone,\nmagnifiquement organisée.", "تجربة الآيفون الخاصة بك،\nمنظمة بشكل رائع.") },
        { "welcome.sub",      ("Explore, manage and showcase every memory with a premium experience — no iTunes needed.", "Explorez, gérez et mettez en valeur chaque souvenir avec une expérience premium — sans iTunes.", "استكشف ونظّم واعرض كل ذكرياتك بتجربة فاخرة — دون الحاجة إلى iTunes.") },
        { "welcome.ios",      ("Designed for iPhone and iPad — iOS devices only. Android is not supported.", "Conçu pour iPhone et iPad — appareils iOS uniquement. Android n'est pas pris en charge.", "مصمّم لأجهزة iPhone وiPad — أجهزة iOS فقط. لا يدعم أجهزة أندرويد.") },
        { "app.tagline",      ("—  iPhone photos & videos, on your PC", "—  photos et vidéos iPhone, sur votre PC", "—  صور وفيديوهات الآيفون على حاسوبك") },
        { "welcome.cta",      ("Connect iPhone", "Connecter l'iPhone", "توصيل الآيفون") },
        { "welcome.demo",     ("Explore Demo", "Découvrir la démo", "استكشاف العرض التجريبي") },
        { "demo.name",        ("Demo Library", "Bibliothèque démo", "مكتبة تجريبية") },
        { "demo.sub",         ("Sample library — connect your iPhone to see your own memories", "Bibliothèque d'exemple — connectez votre iPhone pour voir vos souvenirs", "مكتبة تجريبية — وصّل الآيفون لرؤية ذكرياتك") },
        { "demo.noExport",    ("Export isn't available in the demo. Connect your iPhone to export real files.", "L'export n'est pas disponible en démo. Connectez votre iPhone pour exporter.", "التصدير غير متاح في الوضع التجريبي. وصّل الآيفون لتصدير ملفاتك.") },
        { "disc.title",       ("iPhone disconnected", "iPhone déconnecté", "انقطع اتصال الآيفون") },
        { "disc.homeHint",    ("Your iPhone was disconnected. Plug the cable back in — your library reopens automatically, exactly where you left it.", "Votre iPhone a été déconnecté. Rebranchez le câble — votre bibliothèque se rouvre automatiquement, exactement là où vous l'aviez laissée.", "انقطع اتصال الآيفون. أعد توصيل الكابل — ستُفتح مكتبتك تلقائيًا حيث توقفت تمامًا.") },
        { "toast.dashboardOffline", ("Connect your iPhone to open the device dashboard.", "Connectez votre iPhone pour ouvrir le tableau de bord.", "وصّل الآيفون لفتح لوحة معلومات الجهاز.") },
        { "export.aborted",   ("Export stopped — the iPhone stopped responding. Check the cable and try again.", "Export interrompu — l'iPhone ne répond plus. Vérifiez le câble et réessayez.", "توقف التصدير — لم يعد الآيفون يستجيب. تحقق من الكابل وحاول مجددًا.") },
        { "toast.keepUnlocked", ("Your iPhone keeps closing the connection. Unlock it and keep its screen on while loading.", "Votre iPhone interrompt la connexion. Déverrouillez-le et gardez l'écran allumé pendant le chargement.", "يستمر الآيفون في قطع الاتصال. افتح قفله وأبقِ الشاشة مضاءة أثناء التحميل.") },

        // Device dashboard
        { "device.title",        ("Your iPhone", "Votre iPhone", "الآيفون الخاص بك") },
        { "device.connectedUsb", ("Connected via USB", "Connecté via USB", "متصل عبر USB") },
        { "device.ios",          ("iOS {0}", "iOS {0}", "iOS {0}") },
        { "device.battery",      ("Battery {0}%", "Batterie {0} %", "البطارية {0}%") },
        { "device.serial",       ("Serial {0}", "N° de série {0}", "الرقم التسلسلي {0}") },
        { "device.storageTitle", ("Your iPhone storage", "Stockage de votre iPhone", "مساحة تخزين الآيفون") },
        { "device.used",         ("{0}% used", "{0} % utilisés", "{0}% مستخدمة") },
        { "device.available",    ("{0} available of {1}", "{0} disponibles sur {1}", "{0} متاحة من أصل {1}") },
        { "device.photos",       ("Photos", "Photos", "الصور") },
        { "device.videos",       ("Videos", "Vidéos", "الفيديوهات") },
        { "device.other",        ("Apps & other", "Apps et autres", "التطبيقات وغيرها") },
        { "device.free",         ("Free", "Libre", "خالية") },
        { "device.health",        ("iPhone Health", "État de l'iPhone", "حالة الآيفون") },
        { "device.healthExcellent",("Excellent", "Excellent", "ممتازة") },
        { "device.healthGood",    ("Good", "Bon", "جيدة") },
        { "device.healthAttention",("Needs attention", "À surveiller", "تحتاج إلى انتباه") },
        { "device.recommendations", ("SMART RECOMMENDATIONS", "RECOMMANDATIONS", "توصيات ذكية") },
        { "device.recoLargeVideos", ("You have {0} of large videos", "Vous avez {0} de grosses vidéos", "لديك {0} من الفيديوهات الكبيرة") },
        { "device.recoDuplicates", ("{0} possible duplicates — you could save {1}", "{0} doublons possibles — vous pourriez libérer {1}", "{0} نسخة مكررة محتملة — يمكنك توفير {1}") },
        { "device.recoStorageFull", ("Your storage is almost full ({0}% used)", "Votre stockage est presque plein ({0} % utilisés)", "مساحة التخزين شبه ممتلئة ({0}% مستخدمة)") },
        { "device.review",        ("Review", "Voir", "مراجعة") },
        { "device.topFiles",      ("TOP FILES USING YOUR STORAGE", "FICHIERS LES PLUS VOLUMINEUX", "أكبر الملفات استهلاكًا للمساحة") },
        { "device.connections",   ("RECENTLY CONNECTED", "CONNEXIONS RÉCENTES", "آخر الاتصالات") },
        { "device.devices",       ("DEVICES", "APPAREILS", "الأجهزة") },
        { "device.switchTo",      ("Connect", "Connecter", "اتصال") }, { "device.current", ("Connected", "Connecté", "متصل") },
        { "device.privacy",       ("PRIVACY", "CONFIDENTIALITÉ", "الخصوصية") },
        { "device.privacyText",   ("Your photos stay private. Access is read-only: nothing is written to or deleted from your iPhone, and nothing ever leaves this PC.", "Vos photos restent privées. Accès en lecture seule : rien n'est écrit ni supprimé sur votre iPhone, et rien ne quitte ce PC.", "تبقى صورك خاصة. الوصول للقراءة فقط: لا يُكتب أو يُحذف أي شيء من جهازك، ولا يغادر أي ملف هذا الكمبيوتر.") },
        { "device.backupNow",     ("Back up all media", "Sauvegarder tous les médias", "نسخ كل الوسائط احتياطيًا") },
        { "device.today",         ("Today {0}", "Aujourd'hui {0}", "اليوم {0}") },
        { "device.notReported",   ("Total storage not reported — unlock your iPhone and reopen this panel", "Stockage total non communiqué — déverrouillez votre iPhone et rouvrez ce panneau", "لم يُبلغ عن سعة التخزين — افتح قفل الآيفون وأعد فتح هذه اللوحة") },
        { "device.mediaLabel",    ("media", "médias", "وسائط") },
        { "tip.device",           ("Device dashboard", "Tableau de bord de l'appareil", "لوحة معلومات الجهاز") },

        // Collections & export options
        { "col.title", ("Collections", "Collections", "المجموعات") },
        { "col.favorites", ("Favorites", "Favoris", "المفضلة") },
        { "col.screenshots", ("Screenshots", "Captures d'écran", "لقطات الشاشة") },
        { "col.live", ("Live Photos", "Live Photos", "Live Photos") },
        { "col.large", ("Large files", "Gros fichiers", "الملفات الكبيرة") },
        { "col.recent", ("Recent (30 days)", "Récents (30 jours)", "الحديثة (30 يومًا)") },
        { "col.duplicates", ("Possible duplicates", "Doublons possibles", "النسخ المكررة المحتملة") },
        { "col.albums", ("My albums", "Mes albums", "ألبوماتي") },
        { "col.addToAlbum", ("Add selection to album…", "Ajouter la sélection à un album…", "إضافة التحديد إلى ألبوم…") },
        { "col.newAlbumTitle", ("Add {0} items to an album", "Ajouter {0} éléments à un album", "إضافة {0} عنصرًا إلى ألبوم") },
        { "col.albumName", ("Album name", "Nom de l'album", "اسم الألبوم") },
        { "col.create", ("Add", "Ajouter", "إضافة") },
        { "col.added", ("Added {0} items to “{1}”.", "{0} éléments ajoutés à « {1} ».", "تمت إضافة {0} عنصرًا إلى «{1}».") },
        { "col.removeFromAlbum", ("Remove selection from this album", "Retirer la sélection de cet album", "إزالة التحديد من هذا الألبوم") },
        { "col.deleteAlbum", ("Delete this album", "Supprimer cet album", "حذف هذا الألبوم") },
        { "col.favorite", ("Favorite", "Ajouter aux favoris", "إضافة إلى المفضلة") },
        { "col.unfavorite", ("Remove favorite", "Retirer des favoris", "إزالة من المفضلة") },
        { "empty.collection", ("Nothing here yet", "Rien ici pour l'instant", "لا يوجد شيء هنا بعد") },
        { "empty.collectionSub", ("This collection is empty for the current view.", "Cette collection est vide pour la vue actuelle.", "هذه المجموعة فارغة في العرض الحالي.") },
        { "time.today", ("Today", "Aujourd'hui", "اليوم") },
        { "time.week", ("This week", "Cette semaine", "هذا الأسبوع") },
        { "time.month", ("This month", "Ce mois-ci", "هذا الشهر") },
        { "export.fmtOriginal", ("Original", "Original", "الأصلي") }, { "export.fmtOriginalSub", ("Exact copies", "Copies exactes", "نسخ مطابقة") },
        { "export.fmtJpeg", ("JPEG", "JPEG", "JPEG") }, { "export.fmtJpegSub", ("Opens anywhere", "Lisible partout", "يُفتح في أي مكان") },
        { "export.fmtPng", ("PNG", "PNG", "PNG") }, { "export.fmtPngSub", ("Lossless", "Sans perte", "دون فقدان جودة") },
        { "export.incremental", ("Skip files already in the destination (incremental backup)", "Ignorer les fichiers déjà présents (sauvegarde incrémentale)", "تخطي الملفات الموجودة مسبقًا (نسخ احتياطي تزايدي)") },
        { "export.alreadyThere", ("{0} already in the destination", "{0} déjà présents", "{0} موجودة مسبقًا") },
        { "settings.exportHistory", ("EXPORT HISTORY", "HISTORIQUE DES EXPORTS", "سجل التصدير") },
        { "settings.noExports", ("No exports yet.", "Aucun export pour l'instant.", "لا توجد عمليات تصدير بعد.") },
        { "export.historyLine", ("{0} — {1} files · {2}", "{0} — {1} fichiers · {2}", "{0} — {1} ملفًا · {2}") },
        { "toast.connectedAgain",  ("Connected again.", "Reconnecté.", "تمت إعادة الاتصال.") },
        { "toast.refreshed",       ("Library refreshed.", "Bibliothèque actualisée.", "تم تحديث المكتبة.") },
        { "toast.refreshFailed",   ("Couldn't refresh the library — showing the cached copy.", "Impossible d'actualiser — copie en cache affichée.", "تعذّر التحديث — يتم عرض النسخة المحفوظة.") },
        { "toast.disconnected",    ("iPhone disconnected. Your library stays available — reconnect to export.", "iPhone déconnecté. Votre bibliothèque reste disponible — rebranchez pour exporter.", "انقطع اتصال الآيفون. تبقى مكتبتك متاحة — أعد التوصيل للتصدير.") },
        { "toast.readFailed",      ("Couldn't read your iPhone. Unlock it and keep it plugged in — we'll retry automatically.", "Impossible de lire votre iPhone. Déverrouillez-le et laissez-le branché — nous réessayons automatiquement.", "تعذّرت قراءة الآيفون. افتح قفله وأبقه موصولًا — سنعيد المحاولة تلقائيًا.") },
        { "toast.saved",           ("Saved {0} to {1}", "{0} enregistré dans {1}", "تم حفظ {0} في {1}") },
        { "toast.saveFailed",      ("Couldn't save the file. Is the iPhone still connected?", "Impossible d'enregistrer le fichier. L'iPhone est-il toujours connecté ?", "تعذّر حفظ الملف. هل ما زال الآيفون متصلًا؟") },
        { "toast.reconnectExport", ("Reconnect your iPhone to export.", "Rebranchez votre iPhone pour exporter.", "أعد توصيل الآيفون للتصدير.") },
        { "toast.exportDone",      ("Export complete — {0} files.", "Export terminé — {0} fichiers.", "اكتمل التصدير — {0} ملفًا.") },
        { "toast.exportPartial",   ("Export finished — {0} exported, {1} failed.", "Export terminé — {0} exportés, {1} échecs.", "انتهى التصدير — {0} تم، {1} فشل.") },
        { "toast.exportCancelled", ("Export cancelled.", "Export annulé.", "تم إلغاء التصدير.") },
        { "toast.langChanged",     ("Language updated.", "Langue mise à jour.", "تم تغيير اللغة.") },
    };

        /// <summary>Translated string for <paramref name="key"/> in the current language (English by default); the key itself when it is unknown.</summary>
        public static string T(string key, params object[] args)
        {
            // Lookup is by exact, case-sensitive key, because the dictionary uses the default
            // string comparer: T("seg.all") finds its entry, while T("Seg.All") does not.
            // TryGetValue does a single hash lookup and leaves v holding the matched tuple. On a
            // miss, v is the default tuple and is never read.
            if (!Strings.TryGetValue(key, out var v))
            {
                // An unknown key comes back unchanged and any args are ignored, so a mistyped key
                // shows up in the UI as the raw key text instead of throwing. For example,
                // T("export.titel", 4) returns "export.titel", not a formatted sentence. No
                // placeholder substitution happens on this path.
                return key;
            }

            // The column is chosen from Lang on every call, not cached, so text fetched before a
            // language change stays in the old language until it is fetched again. With Lang "ar",
            // T("sel.clear") returns the third tuple element instead of "Clear". The discard arm
            // serves "en", and because Apply keeps Lang to the three known codes, no other value
            // ever reaches it.
            var text = Lang switch { "fr" => v.fr, "ar" => v.ar, _ => v.en };
            // With no arguments the text is returned raw, so braces in it are never parsed. With
            // arguments, string.Format replaces placeholders by position, using the thread's
            // current culture rather than Loc.Culture. For example, with Lang "fr",
            // T("status.counts", 3, 5) picks "{0} photos · {1} vidéos" and returns "3 photos · 5
            // vidéos". A template that uses an index the caller does not supply fails:
            // T("status.counts", 3) throws FormatException because {1} has no argument, while
            // extra arguments are simply unused. Calling T(key) gives an empty array, but passing
            // an explicit null array makes args.Length throw NullReferenceException.
            return args.Length == 0 ? text : string.Format(text, args);
        }

        /// <summary>Switch the whole UI to <paramref name="lang"/> ("en" | "fr" | "ar").</summary>
        public static void Apply(string lang)
        {
            // Only the exact lowercase codes pass: the pattern is case-sensitive, and a null
            // argument also fails it. So Apply("FR"), Apply("de") and Apply(null) all fall back to
            // English, and Lang can never hold an unsupported value afterwards. T, IsRtl and the
            // culture mapping below all rely on that three-value range.
            if (lang is not ("en" or "fr" or "ar"))
            {
                // Falling back instead of throwing means any input leaves the class in a
                // consistent state. After the call, Lang, Culture and the "L." resources all
                // describe English, just as they would after Apply("en").
                lang = "en";
            }

            // Lang is assigned before Culture and before the resources are rewritten. Code that
            // runs during the resource rewrite and calls T or reads IsRtl therefore already sees
            // the new language, not a mix of old and new.
            Lang = lang;
            // Maps each language code to one specific culture: "fr" to fr-FR, "ar" to ar-SA, and
            // everything else to en-US. After the check above, "everything else" can only be "en",
            // which matches the property's initial value. A new language needs an arm here as well
            // as in T and in the resource loop, or it silently gets the English culture.
            Culture = CultureInfo.GetCultureInfo(lang switch { "fr" => "fr-FR", "ar" => "ar-SA", _ => "en-US" });

            // Application.Current is the running WPF application object. When no Application
            // exists, for instance in code run outside the app, it is null. This line then throws
            // NullReferenceException before any resource is written, even though Lang and Culture
            // have already been changed above.
            var res = System.Windows.Application.Current.Resources;
            // Every entry is written on each call, not only the ones that differ, so after any
            // Apply the resources hold a complete set in one language. The loop deconstructs each
            // KeyValuePair into the key and the three-column tuple in one step. The cost grows
            // with the size of the table, one resource assignment per key.
            foreach (var (key, (en, fr, ar)) in Strings)
            {
                // The "L." prefix keeps these entries apart from other application resources, so
                // the table key "export.title" becomes the resource key "L.export.title".
                // Assigning through the indexer adds a missing entry or replaces an existing one,
                // which lets repeated Apply calls overwrite the previous language. Resource
                // references resolved at run time, such as DynamicResource, then show the new
                // text. Values are stored unformatted, so a template like "{0} selected" appears
                // with its literal placeholder unless the consumer formats it.
                res["L." + key] = lang switch { "fr" => fr, "ar" => ar, _ => en };
            }
        }
    }
}
