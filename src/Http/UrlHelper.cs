namespace Resto.Front.Api.ZenbeNo.Http
{
    internal static class UrlHelper
    {
        /// <summary>
        /// Объединяет переданные параметры в единый строковый URL
        /// </summary>
        /// <param name="baseUrl">Начальная часть адреса отправки</param>
        /// <param name="realativePath">Часть относительного пути, адреса</param>
        public static string CombineUrl(string baseUrl, string realativePath)
        {
            // Only baseUrl is checked; a null realativePath throws on TrimStart instead.
            if (baseUrl == null)
            {
                throw new System.ArgumentNullException(nameof(baseUrl));
            }

            var resultUrl = baseUrl.TrimEnd('/');

            var resultRelativePath = realativePath.TrimStart('/');

            return $"{resultUrl}/{resultRelativePath}";
        }
    }
}
