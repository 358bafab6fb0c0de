namespace FiscalPlugin.HandlersProperties
{
    /// <summary>
    /// Акцизна марка передається окремим запитом після продажу.
    /// </summary>
    internal interface INeedRequestSetExciseStamp
    {
    }
}
