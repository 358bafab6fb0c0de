namespace FiscalPlugin.HandlersProperties
{
    /// <summary>
    /// Обробник сам передає знижки та надбавки разом з продажем, окремі запити не потрібні.
    /// </summary>
    internal interface INoSeparateDiscountRequests
    {
    }
}
