/*
 * Builds the fiscal-printer driver by reflection from the model chosen in the settings. The model
 * name picks the driver class, and its command creator and command handler are found by appending
 * suffixes to that class's full name.
 */
using Resto.Front.Api.Data.Device.Settings;
using Resto.Front.Api.UI;
using System;

namespace FiscalPlugin
{
    /// <summary>
    /// Класс создает объект фискального регистратора
    /// </summary>
    public class FiscalBuilder
    {
        /// <summary>
        /// Создает фискальный регистратор
        /// </summary>
        /// <param name="allSettings">Общие параметры фискального регистратора</param>
        /// <returns></returns>
        public AbstractFiscal CreateFiscal(FiscalCashRegisterSettings allSettings)
        {
            // The last value flagged IsDefault names both the namespace and the class, so "Maria"
            // resolves to FiscalPlugin.Fiscals.Maria.Maria. With no flagged value, or a name that
            // resolves to no type, this fails with NullReferenceException.
            var fiscalType = Type.GetType("FiscalPlugin.Fiscals." + allSettings.FiscalType.Values.FindLast(i => i.IsDefault).Name + "." +
                          allSettings.FiscalType.Values.FindLast(i => i.IsDefault).Name);
            Logger.GetLogger().Info("Fiscal type " + fiscalType.Name);
            AbstractFiscal fiscal = null;

            fiscal = Activator.CreateInstance(fiscalType, allSettings) as AbstractFiscal;

            Type creatorType = Type.GetType(fiscalType.ToString() + "CommandCreator");
            Type handlerType = Type.GetType(fiscalType.ToString() + "CommandHandler");

            // The creator is made first because the handler's constructor receives it, for example
            // ...MariaCommandCreator and then ...MariaCommandHandler.
            fiscal.commandCreator = Activator.CreateInstance(creatorType) as CommandCreatorBase;
            fiscal.commandHandler = Activator.CreateInstance(handlerType, fiscal.commandCreator) as CommandHandler;

            return fiscal;
        }
    }
}
