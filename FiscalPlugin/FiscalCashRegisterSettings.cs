/*
 * Defines the templates for the cash register's custom settings and reads the stored values by
 * name. The public static fields describe each setting with its label, limits and defaults, and
 * the factory gathers them by reflection into its default template. Each instance property looks
 * up the setting with the same Name in the wrapped CashRegisterSettings, so every name string must
 * match a template's Name. FiscalConfig turns the chosen values into connection parameters.
 */
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device.Settings;
using System.Collections.Generic;
using System;
using System.Web.Script.Serialization;
using Newtonsoft.Json;

namespace FiscalPlugin
{
    public class FiscalCashRegisterSettings
    {

        /// <summary>
        /// COM ports 1 to 99 and network ports 1 to 99999 bound the two number settings below, and
        /// the COM setting starts at its minimum.
        /// </summary>
        const int COM_MIN = 1;
        const int COM_MAX = 99;
        const int IP_PORT_MIN = 1;
        const int IP_PORT_MAX = 99999;

        /// <summary>
        /// Each property access searches this object's Settings list again and caches nothing, so
        /// it always sees the current contents.
        /// </summary>
        private readonly CashRegisterSettings deviceSettings;

        #region Список типов используемых фискальников
        
        // Для добавления нового типа фискальника - необходимо просто добавить вариант в список, Имя класса фискала должно быть таким же как в списке
        public static readonly DeviceCustomEnumSetting FiscalTypeSetting = new DeviceCustomEnumSetting
        {
            Name = "FiscalType",
            Label = "Модель",
            IsList = true,
            Values = new List<DeviceCustomEnumSettingValue>
            {
                new DeviceCustomEnumSettingValue() { Label = "Міні", Name = "Mini", IsDefault = false},
                new DeviceCustomEnumSettingValue() { Label = "Криптон", Name = "Krypton", IsDefault = false },
                new DeviceCustomEnumSettingValue() { Label = "Екселіо", Name = "Exellio", IsDefault = false },
                new DeviceCustomEnumSettingValue() { Label = "Марія", Name = "Maria", IsDefault = false },
                new DeviceCustomEnumSettingValue() { Label = "Марія TCP/IP", Name = "MariaTcp", IsDefault = false },
                new DeviceCustomEnumSettingValue() { Label = global::FiscalPlugin.Fiscals.MG.MG.fiscalName, Name = "MG", IsDefault = false },
            }
        };
        #endregion

        #region Параметры подключения и др. - не печатающиеся
        
        /// <summary>
        /// Stores the reference it is given; a null argument surfaces only on the first property
        /// access.
        /// </summary>
        public FiscalCashRegisterSettings(CashRegisterSettings settings)
        {
            deviceSettings = settings;
        }

        public static readonly DeviceNumberSetting ComSetting = new DeviceNumberSetting
        {
            Name = "COM",
            Label = "Номер COM",
            Value = COM_MIN,
            MaxValue = COM_MAX,
            MinValue = COM_MIN,
            SettingKind = DeviceNumberSettingKind.Integer,
        };

        /// <summary>
        /// No baud rate is flagged IsDefault, so until one is chosen, FiscalConfig's
        /// First(IsDefault) lookup for a COM connection throws InvalidOperationException.
        /// </summary>
        public static readonly DeviceCustomEnumSetting BaudRateSetting = new DeviceCustomEnumSetting
        {
            Name = "BaudRate",
            Label = "BaudRate",
            IsList = true,
            Values = new List<DeviceCustomEnumSettingValue>
            {
                new DeviceCustomEnumSettingValue(){Label="9600", Name="9600"},
                new DeviceCustomEnumSettingValue(){Label="19200", Name="19200"},
                new DeviceCustomEnumSettingValue(){Label="38400", Name="38400"},
                new DeviceCustomEnumSettingValue(){Label="57600", Name="57600"},
                new DeviceCustomEnumSettingValue(){Label="115200", Name="115200",},
            }
        };

        /// <summary>
        /// The cashier name defaults to "Касир" and is limited to 30 characters.
        /// </summary>
        public static readonly DeviceStringSetting CashierSetting = new DeviceStringSetting
        {
            Name = "Cashier",
            Label = "Касир",
            Value = "Касир",
            MaxLength = 30,

        };

        public static readonly DeviceBooleanSetting DefaultCashierNameSetting = new DeviceBooleanSetting
        {
            Name = "DefaultCashierName",
            Value = false,
            Label = "Фіксоване (вище) ім'я касира"
        };

        /// <summary>
        /// The default tax rate is an integer from 1 to 20 and has no initial value.
        /// </summary>
        public static readonly DeviceNumberSetting DefaultTaxSetting = new DeviceNumberSetting
        {
            Name = "DefaultTax",
            MaxValue = 20M,
            MinValue = 1M,
            SettingKind = DeviceNumberSettingKind.Integer,
            Label = "Податкова ставка по замовчуванню"

        };

        /// <summary>
        /// This is an instance property, not a static field, so the factory's reflection skips it
        /// and it is not part of the settings template.
        /// </summary>
        public FiscalConfig FiscalConfig { get; set; }
        #endregion

        #region choose connection type
        /// <summary>
        /// COM is preselected; FiscalConfig treats every choice other than COM as a network link.
        /// </summary>
        public static readonly DeviceCustomEnumSetting ConnectionTypeSetting = new DeviceCustomEnumSetting
        {
            Name = "ConnectionType",
            Label = "Тип підключення",
            IsList = true,
            Values = new List<DeviceCustomEnumSettingValue>
            {
                new DeviceCustomEnumSettingValue() { Label = "COM", Name = "COM", IsDefault = true},
                new DeviceCustomEnumSettingValue() { Label = "IP", Name = "IP", IsDefault = false },
            }
        };

        public static readonly DeviceStringSetting IpAddressSetting = new DeviceStringSetting
        {
            Name = "ipAddress",
            Label = "IP",
            Value = "192.168.0.0",
            MaxLength = 15,
        };

        public static readonly DeviceNumberSetting IpPortSetting = new DeviceNumberSetting
        {
            Name = "ipPort",
            MaxValue = IP_PORT_MAX,
            MinValue = IP_PORT_MIN,
            SettingKind = DeviceNumberSettingKind.Integer,
            Label = "Port"
        };
        
        /// <summary>
        /// Тип используемого фискала
        /// </summary>
        public DeviceCustomEnumSetting FiscalType => GetSetting<DeviceCustomEnumSetting>("FiscalType");

        /// <summary>
        /// These lookup names must match the template Names exactly, including case, as with
        /// "ipAddress" and "ipPort".
        /// </summary>
        public DeviceNumberSetting COM => GetSetting<DeviceNumberSetting>("COM");

        public DeviceCustomEnumSetting BaudRate => GetSetting<DeviceCustomEnumSetting>("BaudRate");

        public DeviceStringSetting Cashier => GetSetting<DeviceStringSetting>("Cashier");

        public DeviceBooleanSetting DefaultCashierName => GetSetting<DeviceBooleanSetting>("DefaultCashierName");

        /// <summary>
        /// Дефолтная податкова ставка
        /// </summary>
        public DeviceNumberSetting DefaultTax => GetSetting<DeviceNumberSetting>("DefaultTax");

        public DeviceCustomEnumSetting ConnectionType => GetSetting<DeviceCustomEnumSetting>("ConnectionType");

        public DeviceStringSetting ipAddress => GetSetting<DeviceStringSetting>("ipAddress");

        public DeviceNumberSetting ipPort => GetSetting<DeviceNumberSetting>("ipPort");

        #endregion
        
        /// <summary>
        /// Returns null when no setting has the name, and throws InvalidCastException when the
        /// setting exists but is of another DeviceSetting type.
        /// </summary>
        private T GetSetting<T>(String name) where T : DeviceSetting {
            return (T)deviceSettings.Settings.FirstOrDefault( setting => setting.Name == name);
        }
    }
}
