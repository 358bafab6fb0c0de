/*
 * Supplies the Resto front API with the plugin's cash register: it advertises a device code and a
 * default settings template, and Create wraps given settings in a FiscalCashRegister. The
 * template's custom settings are gathered by reflection from the public static fields of
 * FiscalCashRegisterSettings. It also fixes the line width, a single protocol version, five
 * payment types and fourteen tax items. Deriving from MarshalByRefObject lets the factory be used
 * across an application domain boundary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.Devices;

namespace FiscalPlugin
{
    /// <summary>
    /// Фабрика фискальных регистраторов
    /// </summary>
    sealed class FiskalCashRegisterFactory : MarshalByRefObject, ICashRegisterFactory
    {
        /// <summary>
        /// Название устройства
        /// </summary>
        private const String CashRegisterName = "Каса пРРО";

        /// <summary>
        /// CodeName must be assigned before InitDefaultDeviceSettings runs, because the template
        /// sets its Code from it. FriendlyName is set afterwards on the finished template.
        /// </summary>
        public FiskalCashRegisterFactory()
        {
            PluginContext.Log.Info("start CashRegisterFactory");
            /** Уникальный код. В него внесите  
             * специальным образом сформированное
             * имя компании, устройства и т.п. */
            CodeName = "Ralvenor РРО";
            /** Значения по умолчанию для settings, 
             * передаваемого в метод Create. */
            DefaultDeviceSettings = InitDefaultDeviceSettings();
            DefaultDeviceSettings.FriendlyName = "Ralvenor Фіскал";
        }
        
        /// <summary>
        /// Returning null here gives the remoted factory an unlimited lease, so it is not released
        /// while the host still holds it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            PluginContext.Log.Info("InitializeLifetimeService Factory");
            return null;
        }

        /// <summary>
        /// Создание настроек устройства по умолчанию
        /// </summary>
        private CashRegisterSettings InitDefaultDeviceSettings()
        {
            // The line width defaults to 42 characters and is limited to the range 10 to 100.
            const int defaultValue = 42,
                      maxCharNumber = 100,
                      minCharNumber = 10;
            // Every public static field of FiscalCashRegisterSettings is read and cast to
            // DeviceSetting, so adding a public static field of any other type would make the cast
            // throw InvalidCastException. Instance properties such as FiscalConfig are not fields
            // and are skipped.
            return new CashRegisterSettings
                   {
                       Code = CodeName,
                       Settings = new List<DeviceSetting>(typeof(FiscalCashRegisterSettings).
                           GetFields(BindingFlags.Public | BindingFlags.Static).
                           Select(info => (DeviceSetting) info.GetValue(null))),
                       Font0Width = new DeviceNumberSetting
                                    {
                                        Name = "Font0Width",
                                        Value = defaultValue,
                                        Label = "Символів в рядку",
                                        MaxValue = maxCharNumber,
                                        MinValue = minCharNumber,
                                        SettingKind = DeviceNumberSettingKind.Integer
                                    },
                       OfdProtocolVersion = new DeviceCustomEnumSetting
                       {
                           Name = "OfdProtocolVersion",
                           Label = "Версія",
                           Values = new List<DeviceCustomEnumSettingValue>
                           {
                               new DeviceCustomEnumSettingValue
                               {
                                   // The only protocol version offered is an empty name marked as
                                   // default, labelled "Без ФФД".
                                   Name = String.Empty,
                                   IsDefault = true,
                                   Label = "Без ФФД"
                               }
                           }
                       },
                       FiscalRegisterPaymentTypes = PaymentTypesRegisters,
                       FiscalRegisterTaxItems = new List<FiscalRegisterTaxItem>
                       {
                           new FiscalRegisterTaxItem("1", true, true, 0M, "Податок 1"),
                           new FiscalRegisterTaxItem("2", true, true, 0M, "Податок 2"),
                           new FiscalRegisterTaxItem("3", true, true, 0M, "Податок 3"),
                           new FiscalRegisterTaxItem("4", true, true, 0M, "Податок 4"),
                           new FiscalRegisterTaxItem("5", true, true, 0M, "Податок 5"),
                           new FiscalRegisterTaxItem("6", true, true, 0M, "Податок 6"),
                           new FiscalRegisterTaxItem("7", true, true, 0M, "Податок 7"),
                           new FiscalRegisterTaxItem("8", true, true, 0M, "Податок 8"),
                           new FiscalRegisterTaxItem("9", true, true, 0M, "Податок 9"),
                           new FiscalRegisterTaxItem("12", true, true, 0M, "Марія А (Акциз) + Б (ПДВ)"),
                           new FiscalRegisterTaxItem("71", true, true, 0M, "Марія Ж (Акциз) + А (ПДВ)"),
                           new FiscalRegisterTaxItem("72", true, true, 0M, "Марія Ж (Акциз) + Б (ПДВ)"),
                           new FiscalRegisterTaxItem("62", true, true, 0M, "Марія Е (Акциз) + Б (ПДВ)"),
                           new FiscalRegisterTaxItem("61", true, true, 0M, "Марія Е (Акциз) + А (ПДВ)")
                       }
                   };
                
        }

        /// <summary>
        /// Код устройства
        /// </summary>
        public String CodeName { get; private set; }

        /// <summary>
        /// Значения по умолчанию для settings, передаваемого в метод Create
        /// </summary>
        public DeviceSettings DefaultDeviceSettings { get; private set; }

        /// <summary>
        /// Создаёт устройство
        /// </summary>
        /// <param name="deviceId">Код создаваемого устройства</param>
        /// <param name="settings">Сериализованные настройки устройства</param>
        /// <returns>Устройство</returns>
        public ICashRegister Create(Guid deviceId, CashRegisterSettings settings)
        {
            // Null settings are rejected before use. Non-null settings have their FriendlyName
            // overwritten, so the device always shows "Фіскал" whatever name was stored.
            PluginContext.Log.Info("Start Create Fiscal from Factory");
            if (settings == null)
                throw new ArgumentNullException("settings");
            settings.FriendlyName = "Фіскал";
            return new FiscalCashRegister(deviceId, settings);
        }

        public static List<FiscalRegisterPaymentType> PaymentTypesRegisters = new List<FiscalRegisterPaymentType>
        {
            new FiscalRegisterPaymentType
            {
                // Ids run from "0" to "4" while names run from "1" to "5", so payment type Id "2"
                // is shown as "3".
                Id = "0",
                Name = "1"
            },
            new FiscalRegisterPaymentType
            {
                Id = "1",
                Name = "2"
            },
            new FiscalRegisterPaymentType
            {
                Id = "2",
                Name = "3"
            },
            new FiscalRegisterPaymentType
            {
                Id = "3",
                Name = "4"
            },
            new FiscalRegisterPaymentType
            {
                Id = "4",
                Name = "5"
            }
        };
    }
}
