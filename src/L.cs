/*
 * Holds every user-visible setup and uninstall string in one static table, with one column per
 * supported language, and hands them out by key in the language selected by Cur. PickDefault sets
 * Cur from the operating system's language settings. S then looks up a key in that column, and F
 * fills the placeholders of the looked-up text. Cur is shared static state, so changing it
 * switches every later lookup at once. Anything already shown keeps its old text until it is
 * fetched again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GarbeTro
{
    // ---------------------------------------------------------------
    // ภาษาของตัวติดตั้ง
    // ---------------------------------------------------------------
    public static class L
    {
        /// <summary>
        /// Codes, Names and Short are parallel arrays, and their positions match the columns of
        /// every row in T. So index 2 is the Russian code, the Russian display name, the Russian
        /// short tag and the Russian column of each message. Reordering one array without the
        /// others and T breaks that match.
        /// </summary>
        public static readonly string[] Codes = { "th", "en", "ru", "br", "de" };
        /// <summary>
        /// Each language name is written in its own script, so it reads correctly whichever
        /// language is currently selected.
        /// </summary>
        public static readonly string[] Names = { "ไทย", "English", "Русский", "Português (BR)", "Deutsch" };
        public static readonly string[] Short = { "TH", "EN", "RU", "BR", "DE" };
        /// <summary>
        /// Index of the active language, used directly as the column index by S. It starts at 0,
        /// the Thai column, until PickDefault or other code changes it. S does no range check, so a
        /// value outside 0 to 4 makes every lookup throw IndexOutOfRangeException.
        /// </summary>
        public static int Cur = 0;

        /// <summary>
        /// Maps a message key to five translations in Codes order (th, en, ru, br, de). Each row
        /// has exactly five entries here, and a new row needs the same, or S fails for the missing
        /// columns. A duplicate key would make the collection initializer throw while the type is
        /// being initialized, so every call into L would then fail. Placeholders such as {0} are
        /// filled by F. Some rows carry format specifiers: "files" uses N0 and "etaFmt" uses 00, so
        /// F("etaFmt", 3, 7) gives "3 min 07 s" in the English column.
        /// </summary>
        static readonly Dictionary<string, string[]> T = new Dictionary<string, string[]>
        {
            {"sub",      new[]{"ตัวติดตั้ง","Setup","Установка","Instalador","Setup"}},
            {"group",    new[]{"กลุ่ม","Group","Группа","Grupo","Gruppe"}},
            {"page",     new[]{"แฟนเพจ","Fan page","Страница","Página","Fanseite"}},
            {"web",      new[]{"เว็บ","Website","Сайт","Site","Website"}},

            {"desc",     new[]{"เซิร์ฟเวอร์ LastChaos แนวคลาสสิก\nติดตั้งครั้งเดียว ตัวเกมอัปเดตแพทช์ให้อัตโนมัติ",
                               "Classic LastChaos server.\nInstall once - the game keeps itself up to date.",
                               "Классический сервер LastChaos.\nУстановите один раз - игра обновляется сама.",
                               "Servidor clássico de LastChaos.\nInstale uma vez - o jogo se atualiza sozinho.",
                               "Klassischer LastChaos-Server.\nEinmal installieren - das Spiel aktualisiert sich selbst."}},
            {"loc",      new[]{"ตำแหน่งติดตั้ง","Install location","Папка установки","Local de instalação","Installationsort"}},
            {"change",   new[]{"เปลี่ยน","Change","Изменить","Alterar","Ändern"}},
            {"need",     new[]{"ต้องใช้ {0}","Required {0}","Нужно {0}","Necessário {0}","Benötigt {0}"}},
            {"free",     new[]{"ว่าง {0}","Free {0}","Свободно {0}","Livre {0}","Frei {0}"}},
            {"existing", new[]{"พบเกมเดิมในโฟลเดอร์นี้ จะติดตั้งทับให้","Existing game found here - it will be updated",
                               "Здесь найдена игра - она будет обновлена","Jogo encontrado aqui - ele será atualizado",
                               "Spiel hier gefunden - es wird aktualisiert"}},
            {"cbDesk",   new[]{"สร้างทางลัดบนเดสก์ท็อป","Create a desktop shortcut","Ярлык на рабочем столе","Criar atalho na área de trabalho","Desktop-Verknüpfung erstellen"}},
            {"cbStart",  new[]{"สร้างทางลัดใน Start Menu","Add to the Start menu","Добавить в меню «Пуск»","Adicionar ao menu Iniciar","Zum Startmenü hinzufügen"}},
            {"install",  new[]{"ติดตั้งเกม","Install","Установить","Instalar","Installieren"}},
            {"foot1",    new[]{"เวอร์ชัน {0} · กดติดตั้งถือว่ายอมรับ","Version {0} · By installing you accept the",
                               "Версия {0} · Устанавливая, вы принимаете","Versão {0} · Ao instalar você aceita os",
                               "Version {0} · Mit der Installation akzeptierst du die"}},
            {"foot2",    new[]{"ข้อตกลงการใช้งาน","terms of use","условия использования","termos de uso","Nutzungsbedingungen"}},
            {"installing", new[]{"กำลังติดตั้ง","Installing","Установка","Instalando","Installation läuft"}},
            {"files",    new[]{"{0:N0} / {1:N0} ไฟล์","{0:N0} / {1:N0} files","{0:N0} / {1:N0} файлов","{0:N0} / {1:N0} arquivos","{0:N0} / {1:N0} Dateien"}},
            {"speed",    new[]{"ความเร็ว","Speed","Скорость","Velocidade","Geschwindigkeit"}},
            {"eta",      new[]{"เหลือประมาณ","Time left","Осталось","Restante","Verbleibend"}},
            {"etaFmt",   new[]{"{0} นาที {1:00} วินาที","{0} min {1:00} s","{0} мин {1:00} с","{0} min {1:00} s","{0} Min. {1:00} s"}},
            {"check",    new[]{"กำลังตรวจไฟล์ข้อมูล...","Checking data files...","Проверка файлов...","Verificando arquivos...","Dateien werden geprüft..."}},
            {"finish",   new[]{"กำลังสร้างทางลัด...","Creating shortcuts...","Создание ярлыков...","Criando atalhos...","Verknüpfungen werden erstellt..."}},
            {"pause",    new[]{"หยุดชั่วคราว","Pause","Пауза","Pausar","Pause"}},
            {"resume",   new[]{"ทำต่อ","Resume","Продолжить","Continuar","Fortsetzen"}},
            {"cancel",   new[]{"ยกเลิก","Cancel","Отмена","Cancelar","Abbrechen"}},

            {"done",     new[]{"ติดตั้งเสร็จแล้ว","Installation complete","Установка завершена","Instalação concluída","Installation abgeschlossen"}},
            {"dLoc",     new[]{"ตำแหน่ง","Location","Папка","Local","Ort"}},
            {"dSize",    new[]{"ขนาด","Size","Размер","Tamanho","Größe"}},
            {"dShort",   new[]{"ทางลัด","Shortcut","Ярлык","Atalho","Verknüpfung"}},
            {"shortYes", new[]{"สร้างบนเดสก์ท็อปแล้ว","Created on the desktop","Создан на рабочем столе","Criado na área de trabalho","Auf dem Desktop erstellt"}},
            {"shortNo",  new[]{"ไม่ได้สร้าง","Not created","Не создан","Não criado","Nicht erstellt"}},
            {"doneNote", new[]{"ตัวเกมจะเช็คและโหลดแพทช์ล่าสุดเองเมื่อเปิด","The launcher downloads the latest patch when it starts",
                               "Лаунчер сам скачает последний патч при запуске","O launcher baixa o patch mais recente ao iniciar","Der Launcher lädt beim Start den neuesten Patch"}},
            {"play",     new[]{"เริ่มเกม","Play","Играть","Jogar","Spielen"}},
            {"openDir",  new[]{"เปิดโฟลเดอร์เกม","Open game folder","Открыть папку игры","Abrir pasta do jogo","Spielordner öffnen"}},

            {"pick",     new[]{"เลือกโฟลเดอร์ที่จะติดตั้งเกม","Choose where to install the game","Выберите папку для установки","Escolha onde instalar o jogo","Installationsordner wählen"}},
            {"mParts",   new[]{"ไฟล์ข้อมูลเกมไม่ครบหรือไม่สมบูรณ์\nกรุณาดาวน์โหลดไฟล์ต่อไปนี้ไว้ในโฟลเดอร์เดียวกับตัวติดตั้ง:\n\n{0}",
                               "Some game data files are missing or incomplete.\nPlease download these files into the same folder as the setup:\n\n{0}",
                               "Файлы данных игры отсутствуют или повреждены.\nСкачайте эти файлы в ту же папку, что и установщик:\n\n{0}",
                               "Alguns arquivos de dados estão faltando ou incompletos.\nBaixe estes arquivos na mesma pasta do instalador:\n\n{0}",
                               "Einige Spieldateien fehlen oder sind unvollständig.\nBitte lade diese Dateien in denselben Ordner wie das Setup:\n\n{0}"}},
            {"mCorrupt", new[]{"ไฟล์ {0} เสียหาย (ดาวน์โหลดไม่สมบูรณ์)\nกรุณาดาวน์โหลดไฟล์นี้ใหม่ แล้วติดตั้งอีกครั้ง",
                               "The file {0} is damaged (incomplete download).\nPlease download it again and run the setup again.",
                               "Файл {0} повреждён (загрузка не завершена).\nСкачайте его заново и запустите установку снова.",
                               "O arquivo {0} está danificado (download incompleto).\nBaixe-o novamente e execute o instalador outra vez.",
                               "Die Datei {0} ist beschädigt (Download unvollständig).\nBitte lade sie erneut herunter und starte das Setup noch einmal."}},
            {"mSpace",   new[]{"พื้นที่ว่างไม่พอ\nต้องใช้ {0} แต่ไดรฟ์นี้ว่าง {1}",
                               "Not enough free space.\nRequired {0}, free {1}.",
                               "Недостаточно места.\nНужно {0}, свободно {1}.",
                               "Espaço insuficiente.\nNecessário {0}, livre {1}.",
                               "Nicht genug Speicherplatz.\nBenötigt {0}, frei {1}."}},
            {"mBadPath", new[]{"ไม่แนะนำให้ติดตั้งในโฟลเดอร์ระบบ (Program Files / Windows)\nเกมต้องเขียนไฟล์ในโฟลเดอร์ของตัวเอง กรุณาเลือกโฟลเดอร์อื่น",
                               "Please do not install into a system folder (Program Files / Windows).\nThe game writes files into its own folder - choose another folder.",
                               "Не устанавливайте в системную папку (Program Files / Windows).\nИгра записывает файлы в свою папку - выберите другую.",
                               "Não instale em pasta do sistema (Program Files / Windows).\nO jogo grava arquivos na própria pasta - escolha outra.",
                               "Bitte nicht in einen Systemordner installieren (Program Files / Windows).\nDas Spiel schreibt in seinen eigenen Ordner - wähle einen anderen."}},
            {"mNoAccess",new[]{"ไม่มีสิทธิ์เขียนไฟล์ในโฟลเดอร์นี้ กรุณาเลือกโฟลเดอร์อื่น",
                               "This folder is not writable. Please choose another folder.",
                               "Нет прав на запись в эту папку. Выберите другую.",
                               "Sem permissão de escrita nesta pasta. Escolha outra.",
                               "Dieser Ordner ist schreibgeschützt. Bitte einen anderen wählen."}},
            {"mRunning", new[]{"กรุณาปิดเกมและตัวเปิดเกม (HL2) ก่อนติดตั้ง","Please close the game and the launcher (HL2) first.","Сначала закройте игру и лаунчер (HL2).","Feche o jogo e o launcher (HL2) primeiro.","Bitte zuerst Spiel und Launcher (HL2) schließen."}},
            {"mCancelQ", new[]{"ต้องการยกเลิกการติดตั้งใช่ไหม?","Cancel the installation?","Отменить установку?","Cancelar a instalação?","Installation abbrechen?"}},
            {"mExitQ",   new[]{"กำลังติดตั้งอยู่ ต้องการยกเลิกและปิดใช่ไหม?","Installation is running. Cancel and close?","Идёт установка. Отменить и закрыть?","A instalação está em andamento. Cancelar e fechar?","Die Installation läuft. Abbrechen und schließen?"}},
            {"mError",   new[]{"ติดตั้งไม่สำเร็จ\n\n{0}","Installation failed.\n\n{0}","Ошибка установки.\n\n{0}","Falha na instalação.\n\n{0}","Installation fehlgeschlagen.\n\n{0}"}},
            {"dl",         new[]{"ดาวน์โหลด {0} / {1}","Downloaded {0} / {1}","Загружено {0} / {1}","Baixado {0} / {1}","Heruntergeladen {0} / {1}"}},
            {"connecting", new[]{"กำลังเชื่อมต่อเซิร์ฟเวอร์...","Connecting to the server...","Подключение к серверу...","Conectando ao servidor...","Verbindung zum Server..."}},
            {"needNet",    new[]{"ต้องใช้ {0} (รวมพื้นที่ดาวน์โหลดชั่วคราว)","Required {0} (incl. temporary download space)","Нужно {0} (вкл. временные файлы)","Necessário {0} (incl. espaço temporário)","Benötigt {0} (inkl. temporärer Downloads)"}},
            {"needNet2",   new[]{"ขนาดเกม {0} · ดาวน์โหลด {1}","Game size {0} · Download {1}","Размер игры {0} · Загрузка {1}","Tamanho {0} · Download {1}","Spielgröße {0} · Download {1}"}},
            {"mNet",       new[]{"ดาวน์โหลดไม่สำเร็จ (อินเทอร์เน็ตหลุดหรือเซิร์ฟเวอร์ไม่ตอบ)\nกด \"ติดตั้งเกม\" อีกครั้ง ระบบจะโหลดต่อจากเดิม",
                                 "Download failed (connection lost or server not responding).\nPress \"Install\" again - it continues where it stopped.",
                                 "Ошибка загрузки (нет связи или сервер не отвечает).\nНажмите «Установить» ещё раз - загрузка продолжится.",
                                 "Falha no download (conexão perdida ou servidor sem resposta).\nClique em \"Instalar\" de novo - continua de onde parou.",
                                 "Download fehlgeschlagen (Verbindung verloren oder Server antwortet nicht).\nNochmals \"Installieren\" drücken - es geht dort weiter."}},

            {"uConfirm", new[]{"ต้องการถอนการติดตั้ง LC HARD EP2 ออกจาก\n{0}\nใช่ไหม?",
                               "Uninstall LC HARD EP2 from\n{0}?",
                               "Удалить LC HARD EP2 из\n{0}?",
                               "Desinstalar LC HARD EP2 de\n{0}?",
                               "LC HARD EP2 aus\n{0}\ndeinstallieren?"}},
            {"uDone",    new[]{"ถอนการติดตั้งเรียบร้อยแล้ว","LC HARD EP2 has been uninstalled.","LC HARD EP2 удалена.","LC HARD EP2 foi desinstalado.","LC HARD EP2 wurde deinstalliert."}},
            {"uTitle",   new[]{"ถอนการติดตั้ง LC HARD EP2","Uninstall LC HARD EP2","Удаление LC HARD EP2","Desinstalar LC HARD EP2","LC HARD EP2 deinstallieren"}},
            {"uninstallLnk", new[]{"ถอนการติดตั้ง LC HARD EP2","Uninstall LC HARD EP2","Удалить LC HARD EP2","Desinstalar LC HARD EP2","LC HARD EP2 deinstallieren"}}
        };

        /// <summary>
        /// Returns the text for key in the current language. A null key is rejected by
        /// Dictionary.TryGetValue with ArgumentNullException.
        /// </summary>
        public static string S(string key)
        {
            string[] l;
            // An unknown key comes back unchanged. A missing translation then shows the key name
            // on screen instead of throwing, for example S("foo") returns "foo".
            if (!T.TryGetValue(key, out l)) return key;
            // The column is chosen only by Cur, so the result depends on whatever Cur holds at the
            // moment of the call.
            return l[Cur];
        }
        /// <summary>
        /// Looks the template up through S, then formats it with the given arguments, so the
        /// key-fallback rule of S applies here too.
        /// </summary>
        public static string F(string key, params object[] a)
        {
            // InvariantCulture makes number formatting the same on every system regardless of
            // regional settings. For example, F("files", 1234, 50000) gives "1,234 / 50,000 files"
            // even on a German-locale machine. A template that refers to more arguments than were
            // passed makes string.Format throw FormatException. A missing key falls back to the
            // bare key, which contains no braces, so it formats to itself.
            return string.Format(CultureInfo.InvariantCulture, S(key), a);
        }
        /// <summary>
        /// Chooses Cur from the two-letter ISO language codes of the current UI culture and the
        /// current regional culture. Any language without a table column falls back to English
        /// (index 1).
        /// </summary>
        public static void PickDefault()
        {
            // UI culture is the display language of Windows and the program. It decides every
            // language except Thai.
            string ui = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Regional (formatting) culture is consulted only for Thai.
            string c  = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            // Thai wins if either culture is Thai, so a machine with an English UI but Thai
            // regional settings gets Cur = 0. Russian and German need a matching UI language: a
            // Russian regional setting under an English UI still gives English. "pt" covers every
            // Portuguese locale, so pt-PT also selects the Brazilian column (index 3). A French
            // UI, for example, ends in the final else with Cur = 1.
            if (ui == "th" || c == "th") Cur = 0;
            else if (ui == "ru") Cur = 2;
            else if (ui == "pt") Cur = 3;
            else if (ui == "de") Cur = 4;
            else Cur = 1;
        }
    }
}
