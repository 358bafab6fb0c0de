/*
 * Lists the replies the Maria device can send as enum members and tags each with a PacketType
 * attribute, so code that reads the attribute can sort a reply into ready, in-progress,
 * informational or error handling. Error members also carry an ErrorDescription attribute holding
 * Ukrainian text with CRLF line breaks already embedded. Members are grouped in order: status
 * replies first, then four-character info replies, then SOFT errors for rejected commands, then
 * HARD errors for hardware faults, ending with SHUTDOWN. Values are implicit except for HARDPAPER,
 * so declaration order fixes most numbers.
 */
using FiscalPlugin.PacketAttributes;
using FiscalPlugin.PacketInfo;

namespace FiscalPlugin.Fiscals.Maria
{
    using FiscalPlugin = global::FiscalPlugin;

    /// <summary>
    /// Inserting a member before HARDPAPER shifts the value of every member between the insertion
    /// point and HARDPAPER, while HARDPAPER and the members after it keep theirs because its value
    /// is explicit.
    /// </summary>
    public enum MariaCmdPacketIdentifier
    {
        /// <summary>
        /// NONE is value 0, so it is the default of any unset field of this type; it has no
        /// PacketType attribute, so a lookup of that attribute on it finds nothing.
        /// </summary>
        NONE,
        /// <summary>
        /// READY and DONE both map to Ready, so code that acts only on PacketType cannot tell them
        /// apart and needs the member itself.
        /// </summary>
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Ready)]
        READY,
        /// <summary>
        /// WAIT, WRK and PRN are the only three members classed OperationInProgress.
        /// </summary>
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.OperationInProgress)]
        WAIT,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Ready)]
        DONE,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.OperationInProgress)]
        WRK,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.OperationInProgress)]
        PRN,
        /// <summary>
        /// Every member from CCAS through PSDt is classed Info and has a four-character name, which
        /// matches the four-character command field that the SOFTCOMMAN text refers to.
        /// </summary>
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        CCAS,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        CONF,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        ZREP,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        NREP,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        KASS,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        UPAS,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        SPAS,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        IREP,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        FIRP,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        PREP,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        DOSZ,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        DOPZ,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        CANC,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        TEXT,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        FISC,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        BFIS,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        COMP,
        /// <summary>
        /// comp and COMP, like nrep and NREP further down, differ only in case; C# keeps them as
        /// separate members with separate values, so only a case-sensitive name lookup keeps them
        /// apart.
        /// </summary>
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        comp,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        GLCN,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        CAIO,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        PZKR,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        NLPR,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        SZKR,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        PRAP,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        ARTZ,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        CNAL,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        ZSTA,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        ACLD,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        CSIN,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        ARMO,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        PCNS,
        /// <summary>
        /// This is the lower-case partner of NREP; see comp above.
        /// </summary>
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        nrep,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.Info)]
        PSDt,
        /// <summary>
        /// SOFTBLOCK opens the CriticalError group; its text reports more than 253 characters
        /// received after the block start symbol, or a wrong control character.
        /// </summary>
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Після символу початку блоку\r\nприйнято більше 253 символи або невірний контрольний символ")]
        SOFTBLOCK,
        /// <summary>
        /// SOFTNREP and SOFTPROTOC carry nearly the same text: the command cannot be used again
        /// without a Z-report, or may only follow a Z-report before goods movement is recorded.
        /// </summary>
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Подальше застосування такої команди неможливе без\r\nвиконання Z-звіту або така команда може застосовуватися тільки після Z-звіту до фіксації руху\r\nтоварів \r\n")]
        SOFTNREP,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Для цієї команди положення системного ключа \"ВІДКЛЮЧЕНИЙ\" Неприпустиме.")]
        SOFTSYSLOC,
        /// <summary>
        /// The first four characters of the received data block matched none of the allowed
        /// commands.
        /// </summary>
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Послідовність з перших чотирьох символів блоку даних не знайдена у множині\r\nдопустимих команд")]
        SOFTCOMMAN,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("подальше застосування такої команди неможливе\r\nбез виконання Z-звіту або така команда може застосовуватися тільки після Z-звіту до фіксації\r\nруху товарів.")]
        SOFTPROTOC,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Z-звіт не сформований із-за помилок або\r\nаварії\r\n")]
        SOFTZREPOR,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Виконання цих команд неможливе - переповнення фіскальної пам\'яті в області записів про\r\nZ-звітах")]
        SOFTFMFULL,
        /// <summary>
        /// SOFTPARAM covers a wrong type, count or value of command parameters, while SOFTCHECK
        /// below covers parameters whose relations or values disagree with calculated or programmed
        /// ones.
        /// </summary>
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Тип, кількість або значення\r\nпараметрів команди невірна")]
        SOFTPARAM,
        /// <summary>
        /// SOFTUPAS is an error member distinct from the Info member UPAS; its text asks for
        /// password entry and cashier registration.
        /// </summary>
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Потрібен парольний вхід і реєстрація касира")]
        SOFTUPAS,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Не виконані співвідношення між\r\nпараметрами команди або їх значення не рівні розрахунковим(чи запрограмованим у ФП ЕККР)")]
        SOFTCHECK,
        /// <summary>
        /// SOFTSLWORK, SOFTSLPROG, SOFTSLZREP and SOFTSLNREP each name a system key position the
        /// command requires, whereas SOFTSYSLOC above rejects the switched-off position.
        /// </summary>
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Для виконання цієї команди потрібно положення системного ключа \"РОБОТА\"")]
        SOFTSLWORK,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Для виконання цієї команди потрібно положення системного ключа\r\n\"ПРОГРАМУВАННЯ\"")]
        SOFTSLPROG,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Для виконання цієї команди потрібно положення системного ключа \"X-ЗВІТ\"\'")]
        SOFTSLZREP,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Для виконання цієї команди потрібно положення системного ключа \"Z-ЗВІТ\"\'")]
        SOFTSLNREP,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Програмоване значення вже є у ФП")]
        SOFTREPL,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Відсутність у ФП реєстраційної інформації")]
        SOFTREGIST,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Переповнення облікових регістрів")]
        SOFTOVER,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Неприпустимий негативний результат операції віднімання при коригуванні вихідного залишку коштів в касі.")]
        SOFTNEED,
        /// <summary>
        /// Its text states that work has lasted more than 24 hours.
        /// </summary>
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Робота триває більше 24-х годин")]
        SOFT24HOUR,
        /// <summary>
        /// The article number was activated earlier with a different name, taxation scheme or
        /// divisibility flag.
        /// </summary>
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription(" Виявлена зміна найменування або схем\r\nоподаткування або ознаки ділимості товару по активізованому раніше номеру артикулу.")]
        SOFTDIFART,
        /// <summary>
        /// Its text gives the allowed article number range as 1 to 15516.
        /// </summary>
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Заданий\r\nневірний номер артикулу(не з діапазону 1-15516).\r\n")]
        SOFTBADART,
        /// <summary>
        /// These are per-cheque limits: SOFTCOPY fires when the copy buffer passes 300 lines, after
        /// which COPY cannot be applied, and SOFTOVART fires when a command is used more than 200
        /// times in one cheque.
        /// </summary>
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Переповнення буфера\r\nкопіювання - більше 300 рядків в чеку. Подальша команда \'COPY\' не застосовна.")]
        SOFTCOPY,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Перевищена максимальна кількість\r\nцих команд в чеку - більше 200.")]
        SOFTOVART,
        /// <summary>
        /// The discount exceeds the turnover of the fiscal position it applies to.
        /// </summary>
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Сума знижки більше суми обороту по відповідній фіскальній позиції\r\n")]
        SOFTBADDISC,
        /// <summary>
        /// In checksum-verification mode, the computed and received checksums of the data block
        /// differ.
        /// </summary>
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("В режимі перевірки контрольної\r\nсуми блоку даних виявлено розбіжність обчисленої\r\nі прийнятої контрольних сум")]
        SOFTBADCS,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("В режимі артикульної таблиці «Використання запрограмованих» \r\n")]
        SOFTARTMODE,
        /// <summary>
        /// SOFTPAPER is an early low-paper notice whose text says the next print may fail with
        /// HARDPAPER; it carries the same CriticalError class as the other SOFT members.
        /// </summary>
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Раннє сповіщення про відсутність паперу. Наступна команда друку документів\r\nможе бути виконана з фатальною помилкою\r\n\'HARDPAPER\'.\r\n")]
        SOFTPAPER,
        /// <summary>
        /// After a data block started arriving, the next character did not come within 2 seconds.
        /// </summary>
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Після початку прийому блоку\r\nданих наступний символ не прийнятий протягом 2-х\r\nсекунд")]
        SOFTTXTOUT,
        /// <summary>
        /// Members with the SOFTp prefix cover, by their texts, the electronic document store and
        /// its medium, the built-in modem, 72 hours without a successful session with the
        /// Information Acquirer, personalisation, the SAM card and the transfer subsystem.
        /// </summary>
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Перевищення об\'єму даних для збереження електронного документу.")]
        SOFTpDATSIZE,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Вбудований модем не працездатний")]
        SOFTpMODEM,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Пройшло 72 години після останнього успішного сеансу з Інформаційним Еквайром")]
        SOFTpOVER72H,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Немає місця на носії КСЕФ")]
        SOFTpNRKSEF,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Порушення цілісності пакету даних КСЕФ")]
        SOFTpCORRDAT,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Носій КСЕФ не працездатний")]
        SOFTpERKSEF,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Немає\r\nзапрошених даних з носія КСЕФ")]
        SOFTpNODATA,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Пакет даних попередньої\r\nоперації ще не записаний на носій КСЕФ")]
        SOFTpPDNS,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Не виконана процедура\r\nПерсоналізації ")]
        SOFTpNPRSN,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Помилки ініціалізації інтерфейсу карти SAM")]
        SOFTp7816,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("В SAM міститься інший ID_DEV")]
        SOFTpIDDEV,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Помилки ініціалізації SAM")]
        SOFTpSAMINT,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Помилки ініціалізації підсистеми передачі і зберігання інформації")]
        SOFTpSYSTEM,
        /// <summary>
        /// HARD members report hardware faults: missing receipt or control tape, print head
        /// temperature, open printer cover, channel parity, the real-time clock, fiscal memory, the
        /// built-in and external displays, low supply voltage, the cutter and mismatched peripheral
        /// settings.
        /// </summary>
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Відсутня чекова або/і контрольна стрічка")]
        HARDPAPER = 78,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Неприпустимий температурний режим друкуючої голівки.")]
        HARDSENSOR,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Кришка друкувального пристрою відкрита.\r\n")]
        HARDPOINT,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Помилки каналу зв\'язку: контроль по парності")]
        HARDTXD,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Помилки обробки даних системного годинника реального часу")]
        HARDTIMER,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Помилки контролю даних у фіскальній пам\'яті")]
        HARDMEMORY,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Несправність вбудованого дисплея покупця")]
        HARDLCD,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Низька напруга живлення")]
        HARDUCCLOW,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Несправність обрізувача чекової стрічки")]
        HARDCUTTER,
        [ErrorDescription("Застосована команда управління периферійним устаткуванням не\r\nвідповідає налаштуванням цього устаткування.")]
        HARDBADHSET,
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("Несправність виносного дисплея покупця - пристрій відключений(несправність комунікаційного кабелю, немає живлення).")]
        HARDEXTDISP,
        /// <summary>
        /// Its text says the device is blocked for technical reasons: a clock failure, fiscal
        /// memory errors, or supply voltage below its limit.
        /// </summary>
        [PacketType(FiscalPlugin.PacketAttributes.PacketType.CriticalError), ErrorDescription("ЕККР блокований з технічних причин: несправність годинника\r\nреального часу, помилки при роботі з фіскальною пам\'яттю або\r\nпадіння напруги живлення нижче допустимої межі.")]
        SHUTDOWN
    }
}
