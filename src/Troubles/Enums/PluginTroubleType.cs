namespace Resto.Front.Api.ZenbeNo.Troubles.Enums
{
    /// <summary>
    /// Вид проблемы плагина, сообщаемой на сервер
    /// </summary>
    public enum PluginTroubleType
    {
        Unknown
    }
}
