/*
 * Frames commands for an Exellio fiscal printer and parses its replies. A command is built from a
 * command code and a sequence counter, then given its data fields. GetBytes wraps it with
 * identifier, size, an ASCII checksum and terminators. A reply is parsed from a byte array into
 * command code, data and six status bytes. Data can then be read as comma-separated strings or
 * semicolon-separated structures. Status bits and command-specific data flags decide whether a
 * reply is an error and how its description is worded. ExellioErrors separately maps
 * four-character error codes to text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using FiscalPlugin.PacketInfo;

namespace FiscalPlugin.Fiscals.Exellio
{
    public class ExellioErrors : IErrorInfo
    {

        /// <summary>
        /// Keys are four-character hexadecimal codes with upper-case letters. Lookup uses the
        /// default case-sensitive comparer, so a code must match exactly.
        /// </summary>
        Dictionary<string, string> errorPairs = new Dictionary<string, string>
        {
            {"0000","Без ошибок. Возвращается при успешном выполнии всех команд."},
            {"0001","Неопределенная ошибка оборудования"},
            {"0101","Ошибка принтера. Отказ печатающего механизма."},
            {"0201","Ошибка RAM"},
            {"0301","Ошибка Контрольная сумма памяти программ."},
            {"0401","Ошибка flash памяти. Нет физического доступа к Flash памяти."},
            {"0501","Ошибка Дисплея (дисплей не подключён к регистратору)"},
            {"0601","Ошибка часов, необходимо скорректировать время"},
            {"0701","Ошибка возникла вследствие понижения питания (просадка питающей сети)."},
            {"0801","SIM: отказ оборудования. Требуется замена или восстановление microSD носителя."},
            {"0901","MMC: отказ оборудования. Требуется замена или восстановление microSD носителя."},
            {"0002","Нет такой команды с таким кодом (возможно неверно выбран протокол обмена регистратора с ПК)."},
            {"0102","Данная функция не поддерживается в данной модели регистартора."},
            {"0202","В сообщении нет данных"},
            {"0302","Переполнение буфера приемника/передатчика"},
            {"0003","Формат поля 0xNN03 неверен, где NN -Порядковый номер неверного поля"}, 
            {"0103","смотри описание ошибки 0x0003"},
            {"0203","смотри описание ошибки 0x0003"},
            {"0303","смотри описание ошибки 0x0003"},
            {"0004","Значение поля 0xNN04 неверен, где NN -Порядковый номер неверного поля"},
            {"0104","смотри описание ошибки 0x0004"},
            {"0204","смотри описание ошибки 0x0004"},
            {"0304","смотри описание ошибки 0x0004"},
            {"0404","смотри описание ошибки 0x0004"},
            {"0504","смотри описание ошибки 0x0004"},
            {"0604","смотри описание ошибки 0x0004"},
            {"0704","смотри описание ошибки 0x0004"},
            {"0005","Нет свободного места для записи в ФП"},
            {"0105","Ошибка записи в ФП"},
            {"0205","Заводской номер не установлен"},
            {"0305","Дата последней записи меньше чем та, что пытаемся установить"},
            {"0405","Нельзя выходить за пределы суток"},
            {"0505","Ошибка фискальной памяти"},
            {"0605","Фискальная память исчерпана"},
            {"0705","Данная команда выполняется только в фискальном режиме"},
            {"0805","дата и время не были установлены с момента последнего аварийного обнуления ОЗУ"},
            {"0905","С начала смены прошло более 24х часов. Необходимо выполнить Z-отчёт."},
            {"0A05","Необходимо скорректировать время. Установите текущее время."},
            {"0B05","Ошибка в формате таблицы"},
            {"0C05","Ошибка в формате даты"},
            {"0D05","Ошибка в формате времени"},
            {"0E05","Время что пытаемся установить меньше текущего"},
            {"0F05","Есть не отправленные эквайру документы в течение 72 часов или более"},
            {"0006","Неверный пароль доступа."},
            {"0007","Неверный режим аппарата (перемычка)"},
            {"0107","В данном состоянии смены не выполнима. (Возможно, требуется выполнить принудительное обнуление контрольной ленты)."},
            {"0207","Необходимо выгрузить контрольную ленту (бумажную/подписанную)"},
            {"0307","Аппарат находится в автономном режиме."},
            {"0407","Смена закрыта но не обнулена. (Возможно, требуется выполнить принудительное обнуление контрольной ленты)."},
            {"0507","Персонализация не выполнена."},
            {"0607","Не все данные переданы эквайеру перед сменой налоговых номеров."},
            {"0707","Версия внутреннего ПО не активирована. Требуется ключ активации ПО."},
            {"0907","Неверный ключ активации версии."},
            {"0A07","Удаленный сервис не активирован."},
            {"0008","Переполнение математики"},
            {"0009","Не очищено"},
            {"0109","Чтение/запись по неинициализированному указателю"},
            {"0209","Адрес/параметр за пределами зоны"},
            {"0309","Выделен недостаточный буфер"},
            {"0409","Ошибка данных"},
            {"000A","Недостаточно свободного места для выполнения команды"},
            {"010A","Длина записи больше максимума (>255)"},
            {"020A","Артикул/Кассир/.. с данным кодом не найден"},
            {"030A","Индекс за пределами базы"},
            {"040A","Артикул с данным кодом существует. Для проверки используйте «Команда 37h: Чтение параметров товара по коду."},
            {"050A","Налог запрещен"},
            {"060A","Продаж по налоговой группе не было"},
            {"070A","Использование такого типа налога запрещено"},
            {"000B","Неверное состояние документа. Выполняется попытка повторно открыть документ, или выполняется попытка выполнить продажу без предварительного открытия чека)."},
            {"010B","Недостаточно свободного места для выполнения команды"},
            {"020B","Неизвестный тип записи продажи"},
            {"030B","Аннуляция: не может начинаться с данной операции"},
            {"040B","Аннуляция: данная операция в чеке не найдена"},
            {"050B","Аннуляция: последовательность неполная"},
            {"060B","Аннулировать нечего"},
            {"070B","Копия заданных чеков недоступна"},
            {"080B","Недостаточно наличности для выполнения операции"},
            {"090B","Данный вид оплаты в этом чеке запрещен."},
            {"0A0B","Сдача с данного вида оплаты запрещена"},
            {"0B0B","Значение скидки вышло за пределы"},
            {"0C0B","Переполнение итога по чеку"},
            {"0D0B","Переполнение по оплатам"},
            {"0E0B","Вышли за пределы буфера"},
            {"0F0B","Продажа: ошибка в количестве"},
            {"100B","Продажа: ошибка в цене"},
            {"110B","Аннуляция: удаляемая последовательность заблокирована"},
            {"120B","Продажа: достигнуто максимальное количество позиций в чеке (комментарии считаются как позиции)"},
            {"00C0","TMPBuff: Не соответствует заголовок"},
            {"01C0","TMPBuff: данные не совпали с ранее сохраненными"},
            {"02C0","TMPBuff: за пределами буфера"},
            {"00D0","SIM: неправильный порядок вычисления хэша"},
            {"01D0","SIM: подпись не совпадает"},
            {"02D0","SIM: текущий открытый ключ не соответствует сохраненному в ФП"},
            {"03D0","SIM: Ошибка закрытого ключа"},
            {"04D0","SIM: ID_DEV не установлен"},
            {"05D0","SIM: Неверное состояние карты"},
            {"06D0","SIM: Ошибка подписывания"},
            {"07D0","SIM: Ошибка формата XML"},
            {"08D0","SIM: Ошибка версии ключа"},
            {"09D0","SIM: Документ уничтожен"},
            {"0AD0","SIM: Документ изменен"},
            {"0BD0","SIM: Неверный размер документа"},
            {"0CD0","SIM: Копия документа временно не доступна. Идет передача данных."},
            {"00D1","MMC: карточку необходимо форматировать"},
            {"01D1","MMC: Недостаточно свободного места для выполнения команды"},
            {"02D1","MMC: Ошибка создания файла, файл с таким именем уже существует"},
            {"03D1","MMC: Ошибка чтения файла, запрошенный размер на чтение больше фактического размера файла"},
            {"04D1","MMC: Попытка произвести операции с открытым файлом"},
            {"05D1","MMC: ошибка открытия файла - не найден файл или директорию"},
            {"06D1","MMC: AccessMode"},
            {"07D1","MMC: rErrSD_PathLength"},
            {"08D1","MMC: Ошибка открытия/создания файла"},
            {"09D1","MMC: Ошибка записи файла"},
            {"00F0","ФСтрока: Параметры"},
            {"01F0","ФСтрока: Тип данных"},
            {"02F0","ФСтрока: Выбор шрифта"},
            {"03F0","ФСтрока: Выравнивание"},
            {"04F0","ФСтрока: Позиции в строке"},
            {"05F0","DBF: Формат файла неверен"},
            {"06F0","DBF: Количество полей больше максимального"},
            {"07F0","DBF: Обращение к несуществующей записи"},
            {"08F0","DBF: Недопустимый тип поля"},
            {"09F0","DBF: Неверное значение в поле"},
            {"0AF0","DBF: Значение для поиска не задано"},
            {"0BF0","DBF: do not open"},
            {"00F1","Строка ввода: Величина за пределами"},
            {"01F1","Строка ввода: Нельзя изменять"},
            {"02F1","Отменено пользователем"}
        };

        public string GetErrorDescription(byte[] erroCode)
        {
            // The code bytes are decoded as Windows-1251 text before lookup, so a reply carrying
            // "0A05" as characters finds its entry.
            var error = System.Text.Encoding.GetEncoding(1251).GetString(erroCode);
            string description;
            if (!errorPairs.TryGetValue(error, out description))
                description = "Невідома помилка";
            return error + ", " + description.ToString();
        }
    }
    /// <summary>
    /// One class serves both directions: the command constructor builds outgoing packets, the
    /// byte-array constructor parses replies, and the single-byte constructor only marks the packet
    /// as a one-byte answer with no command, data or status.
    /// </summary>
    public class ExellioSimplePacket : PacketInfo.ISimplePacket, PacketInfo.ICanBeSingleValuable, PacketInfo.IStatusInEveryPacket, PacketInfo.IErrorDescriptionInAnyPacket
    {
        /// <summary>
        /// Holds the payload without the framing bytes. Outgoing packets fill it through Data or
        /// the AddData methods, and parsed replies fill it in their constructor.
        /// </summary>
        protected List<byte> data = new List<byte>();
        private List<byte> status = new List<byte>();
        bool _singleByte;

        public byte Enq { get; set; } = 0x05;
        public byte Etx { get; } = 0x03;
        public ExellioSimplePacket(ExellioCmdPacketIdentifier cmd, byte packetCounter)
        {
            Identificator = 0x01;
            Sequence = packetCounter;
            Command = (byte)cmd;
            _singleByte = false;
        }
        /// <summary>
        /// The answer byte itself is not stored; callers tell this packet apart through
        /// IsSingleByte.
        /// </summary>
        public ExellioSimplePacket (byte answerByte)
        {
            _singleByte = true;
        }
        public ExellioSimplePacket(byte[] answerArray)
        {
            _singleByte = false;
            // HasSumIsOk returns true for any array, so this check lets every reply through.
            if (!HasSumIsOk(answerArray))
                throw new System.Exception("Wrong hashSum");


            byte[] statusArray = new byte[6];
            // The six status bytes are read from twelve bytes before the end. For a 30-byte reply
            // that is positions 18 to 23.
            System.Buffer.BlockCopy(answerArray, (answerArray.Length - 12), statusArray, 0, 6);
            status.AddRange(statusArray);
            var tempData = new List<byte>(answerArray);
            // Data spans from position 4 up to the first 0x04 byte, which is excluded. A reply
            // with no 0x04 gives IndexOf -1 and a negative array size, which throws.
            byte[] dataArray = new byte[tempData.IndexOf(0x04) - 4];
            System.Buffer.BlockCopy(answerArray, 4, dataArray, 0, dataArray.Length);
            data = dataArray.ToList();
            Command = answerArray[3];

        }

        public byte Identificator
        {
            get;
            set;
        }
        public byte Size
        {
            get
            {
                // Counts the four header bytes before the data, the data, the Enq byte and a fixed
                // 32, keeping only the low byte. For 10 data bytes this is 3 + 10 + 1 + 32 = 46.
                return System.BitConverter.GetBytes(3 + (data == null ? 0 : this.Data.Length) + 1 + 32)[0];
            }
            set
            {
            }
        }
        public byte Sequence { get; set; }
        public byte Command { get; set; }
        public byte[] Data
        {
            get
            {
                return data.ToArray();
            }
            set
            {
                if (data == null)
                    data = new List<byte>();
                // Setting Data replaces the whole payload and appends a 0x3B separator.
                // AddDataArguments and AddDataArgument append without one.
                data.Clear();
                data.AddRange(value);
                data.Add(0x3B);
            }
        }
        public void AddDataArguments(byte[] args)
        {
            if (data == null)
                data = new List<byte>();
            data.AddRange(args);
        }
        public void AddDataArgument(byte arg)
        {
            if (data == null)
                data = new List<byte>();
            data.Add(arg);
        }
        /// <summary>
        /// Only guarantees the list exists; it adds no bytes.
        /// </summary>
        public void AddEmptyDataArgument()
        {
            if (data == null)
                data = new List<byte>();
        }
        public byte? Eot { get; set; }

        public byte[] Status
        {
            get
            {
                return status.ToArray();
            }
            set
            {
                status = value.ToList();
            }
        }
        public byte[] HashSum
        {
            get
            {
                // Always a new four-byte zero array. The checksum actually sent is computed in
                // GetBytes by GetHashSum.
                return new byte[4];
            }
        }
        /// <summary>
        /// Frame order: identifier, size, sequence, command, data, Enq, four checksum bytes, Etx.
        /// The checksum covers everything from the size byte through Enq, leaving out only the
        /// identifier.
        /// </summary>
        public override byte[] GetBytes()
        {
            var buffer = new List<byte>();
            buffer.Add(this.Identificator);
            buffer.Add(this.Size);
            buffer.Add(this.Sequence);
            buffer.Add(this.Command);
            if (this.data != null)
                buffer.AddRange(this.Data);
            buffer.Add(this.Enq);
            byte[] fullBuffer = buffer.ToArray();
            byte[] bufferWithoutIdentificator = new byte[buffer.Count() - 1];
            Buffer.BlockCopy(fullBuffer, 1, bufferWithoutIdentificator, 0, bufferWithoutIdentificator.Length);
            buffer.AddRange(GetHashSum(bufferWithoutIdentificator));
            buffer.Add(this.Etx);
            return buffer.ToArray();
        }
        public IStatus GetStatus()
        {
            return new ExellioStatus(status.ToArray());
        }
        public bool IsSingleByte()
        {
            return _singleByte;
        }
        /// <summary>
        /// Sums every byte, keeps the low 16 bits, splits them into four nibbles and turns each
        /// into the character '0' + nibble, most significant first. A sum of 419 (0x1A3) gives
        /// nibbles 0, 1, 10, 3, which become the bytes 48, 49, 58, 51.
        /// </summary>
        public static byte[] GetHashSum(byte[] data)
        {
            int sum = 0;
            foreach (var b in data)
            {
                sum += b;
            }
            var val = BitConverter.ToInt16(BitConverter.GetBytes(sum), 0);
            byte[] bytes = new byte[4];
            // The mask starts at 0x000F and moves up four bits per step. After 0xF000 the next
            // shift overflows the ushort to 0, so the loop runs exactly four times.
            for (ushort i = 0b1111, j = 0; i != 0; i <<= 0b100, ++j)
            {
                bytes[j] = (byte)((val & i) >> 4 * j);
            }
            for (int i = 0; i < 4; ++i)
                bytes[i] = BitConverter.GetBytes(bytes[i] + 48)[0];
            // The nibbles were stored lowest first, so reversing puts the most significant one
            // first.
            return bytes.Reverse().ToArray();
        }
        public static bool HasSumIsOk(byte[] arg1)
        {
            return true;
        }

        /// <summary>
        /// Needs at least one status byte, so calling it on a single-byte packet makes the index
        /// throw.
        /// </summary>
        public bool IsErrorPacket()
        {
            // Widening to a short and taking its little-endian bytes puts the status byte's bits
            // at indexes 0 to 7 of the BitArray.
            var firstStatusBits = new BitArray(BitConverter.GetBytes((short)status[0]).ToArray());
            bool generalError = firstStatusBits[5];
            if (Command == (byte)ExellioCmdPacketIdentifier.openFiscalReceipt && generalError)
                return true;
            if (Command == (byte)ExellioCmdPacketIdentifier.subTotal && generalError)
                return true;
            // Replies to cash in/out and article programming also count as errors when their first
            // data byte is 70, even with the general error bit clear.
            if (Command == (byte)ExellioCmdPacketIdentifier.payInOut && data[0] == 70)
                return true;
            if (Command == (byte)ExellioCmdPacketIdentifier.saleProduct && generalError)
                return true;
            if (Command == (byte)ExellioCmdPacketIdentifier.closeFiscalReceipt && generalError)
                return true;
            if (Command == (byte)ExellioCmdPacketIdentifier.openReturnReceipt && generalError)
                return true;
            if (Command == (byte)ExellioCmdPacketIdentifier.programArticle && Data[0] == 70)
                return true;
            // Any reply with the general error bit set is an error whatever its command, so the
            // earlier command checks only add the data-byte cases.
            if (generalError)
                return true;
            return false;
        }

        /// <summary>
        /// Reads the commandNumber-th semicolon-separated field, counting from 1, and copies it
        /// into a zeroed buffer of size bytes, which is then marshalled into T.
        /// </summary>
        public override T ReadStruct<T>(int commandNumber, int size)
        {
            int defaultSize = size;
            // Each position is the index just after a 0x3B separator. Prepending 0 makes field n
            // start at position n-1 of the list.
            var numbers = Data.Select((a, i) => new { a, i }).Where(x => x.a == 59).Select(x => x.i).ToArray().Select(x => x = x + 1);
            numbers = numbers.Prepend(0);
            // For Data "12;345;" the separators are at 2 and 6, giving positions 0, 3, 7. Field 2
            // then starts at 3 with a length of 7 - 3 - 2 = 2.
            int requestedItemSize = numbers.ElementAt(commandNumber) - numbers.ElementAt(commandNumber - 1) - 2;
            if (requestedItemSize < size)
                defaultSize = requestedItemSize;
            byte[] substring = new byte[size];
            var ind = numbers.ElementAt(commandNumber - 1);
            Buffer.BlockCopy(Data, ind, substring, 0, defaultSize);
            // The buffer is pinned so that its address stays fixed while PtrToStructure reads from
            // it, and it is freed straight after.
            var pinnedPacket = GCHandle.Alloc(substring, GCHandleType.Pinned);
            var result = (T)Marshal.PtrToStructure(pinnedPacket.AddrOfPinnedObject(), typeof(T));
            pinnedPacket.Free();
            return result;

        }

        /// <summary>
        /// Returns the parameter-th comma-separated field, counting from 1, decoded as
        /// Windows-1251.
        /// </summary>
        public string ReadString(int parameter)
        {
            var len = -1;
            var bytes = new List<byte>(Data);
            int begin = 0;
            int i = parameter - 1;
            // The first field runs from 0 to the first comma. When there is no comma, len stays -1
            // and the whole payload is returned.
            if (parameter == 1)
                len = bytes.IndexOf(0x2C, begin);
            else
                for (int j = i; j != 0; j--)
                {
                    // Each pass jumps to the next comma after the current one. After parameter - 1
                    // passes, begin is the comma before the wanted field, and len is the index
                    // just before the following comma.
                    begin = bytes.IndexOf(0x2C, begin + 1);

                    if (j == 1)
                        len = bytes.IndexOf((byte)0x2C, begin + 1) - 1;

                }
            // When the wanted field is the last one, the search for a following comma yields -1,
            // so len becomes -2 and is reset to the last index. For "A,BC,D", parameter 3 gives
            // begin 4 and len 5, which yields "D".
            if (len == -1)
                len = bytes.Count();
            else if (len == -2)
                len = bytes.Count() - 1;
            byte[] res = new byte[len - begin];
            // Copying starts after the leading comma for every field but the first. For "A,BC,D",
            // parameter 2 gives begin 1 and len 3, which yields "BC".
            Buffer.BlockCopy(Data, parameter != 1 ? begin + 1 : begin, res, 0, len - begin);
            return Encoding.GetEncoding(1251).GetString(res);

        }

        /// <summary>
        /// Builds a multi-line text from this reply's status bits, with writePacket as the command
        /// it answers. It needs at least three status bytes, and writePacket must be an
        /// ExellioSimplePacket or the casts throw.
        /// </summary>
        public string GetErrorDescription(PacketInfo.ISimplePacket writePacket)
        {
            var errorVariants = Status;
            List<BitArray> errorVariantBits = new List<BitArray>();

            StringBuilder sb;

            for (int i = 0; i < errorVariants.Count(); i++)
            {
                errorVariantBits.Add(new BitArray(BitConverter.GetBytes((short)errorVariants[i]).ToArray()));
            }
            sb = new StringBuilder();
            if (errorVariantBits[0][0])
                sb.AppendLine("Синтаксична помилка");
            if (errorVariantBits[0][1])
                sb.AppendLine("Недопустима команда");
            if (errorVariantBits[0][2])
                sb.AppendLine("Не встановлено дату/час");
            if (errorVariantBits[0][3])
                sb.AppendLine("Зовнішній дисплей не підключений");
            if (errorVariantBits[0][4])
                sb.AppendLine("SAM не від того пристрою/не персоналізовано");
            if (errorVariantBits[0][5])
                sb.AppendLine("Загальна помилка");

            if (errorVariantBits[1][3])
                sb.AppendLine("Відкритий чек повернення");
            if (errorVariantBits[1][4])
                sb.AppendLine("Помилка SAM.");
            if (errorVariantBits[1][5])
                sb.AppendLine("Кришка принтера відкрита.");

            if (errorVariantBits[2][0])
                sb.AppendLine("Закінчився папір!");

            // Ошибка программирования артикула

            if (Command == (byte)ExellioCmdPacketIdentifier.programArticle && Data[0] == (byte)0x46)
                sb.AppendLine("Помилка програмування артикула.");

            // Ошибка внесения/извлечения
            if (Command == (byte)ExellioCmdPacketIdentifier.payInOut && Data[0] == (byte)0x46)
            {
                sb.AppendLine("Помилка внесення/вилучення.");
                // Field 2 of the reply is the cash in the register in hundredths, converted with
                // the current culture. Field 1 of the sent command is the amount, parsed with the
                // invariant culture.
                var _currentSum = Convert.ToDecimal(ReadString(2)) / 100;
                var _paySum = decimal.Parse(((ExellioSimplePacket)writePacket).ReadString(1), System.Globalization.CultureInfo.InvariantCulture);
                // For example, a reply of "5000" gives 50.00 and a sent amount of "-75.00" gives
                // -25, so the shortage message is added.
                if (_currentSum + _paySum < 0)
                    sb.AppendLine(string.Format("Недостатньо коштів у фіскальній касі, наявно {0}", _currentSum));
            }
            ExellioStatus status = (ExellioStatus)GetStatus();
            var writtenCommand = (ExellioCmdPacketIdentifier)((ExellioSimplePacket)writePacket).Command;
            // For these commands an open fiscal cheque in the status means the cheque has to be
            // cancelled first, so that hint is appended.
            switch (writtenCommand)
            {
                case ExellioCmdPacketIdentifier.dayReports:
                case ExellioCmdPacketIdentifier.openFiscalReceipt:
                case ExellioCmdPacketIdentifier.payInOut:
                    {
                        if (status.ChequeIsOpen)
                            sb.AppendLine("Відкритий фіскальний чек, потрібно скасувати");
                    }
                    break;
            }

            return sb.ToString();
        }
    }
}
