/*
 * Synchronous JSON helper over WebClient that fetches with GET or sends a serialized object with
 * POST, and returns the response text. Both methods share one error contract: on success they
 * return the body and set error to null, and on any failure they return null and put a message in
 * error. For an HTTP error that carries a response body, error holds that body instead of the
 * exception message. The URL or request and every successful response are written to the plugin
 * info log.
 */
using System;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api.ZenbeNo.Models;

namespace Resto.Front.Api.ZenbeNo.Setting
{
    public class SettingsWebClient : IDisposable
    {
        /// <summary>
        /// Получить результат сервера методом GET
        /// </summary>
        /// <param name="url">Контроллер</param>
        /// <param name="error">Выходная ошибка</param>
        /// <returns></returns>
        public string Get(string url, out string error)
        {
            using (var client = new WebClient())
            {
                // The JSON content type is sent even on GET requests, which carry no body.
                client.Headers.Add("Content-Type", "application/json");
                client.Encoding = Encoding.UTF8;
                try
                {
                    PluginContext.Log.Info(url);
                    // DownloadString throws WebException for non-success statuses, and the catch
                    // below turns that into the error contract.
                    string answer = client.DownloadString(url);
                    PluginContext.Log.Info(answer);
                    error = null;
                    return answer;
                }
                catch (WebException e)
                {
                    // Response is null for transport failures such as connection errors; in that
                    // case the exception message is used.
                    var errorStream = e.Response?.GetResponseStream();
                    if (errorStream != null)
                    {
                        // The response is disposed together with the reader, and this branch
                        // writes nothing to the log.
                        using (e.Response)
                        using (var reader = new StreamReader(errorStream))
                        {
                            error = reader.ReadToEnd();
                            return null;
                        }
                    }
                    error = e.Message;
                    PluginContext.Log.Info(e.ToString());
                    return null;
                }
                catch (Exception e)
                {
                    error = e.Message;
                    PluginContext.Log.Info(e.ToString());
                    return null;
                }
            }
        }

        /// <summary>
        /// Получить результат сервера методом POST
        /// </summary>
        /// <param name="request">Запрос</param>
        /// <param name="url">Контроллер</param>
        /// <param name="error">Выходная ошибка</param>
        /// <returns></returns>
        public string Post(object request, string url,out string error)
        {
            // Properties whose value is null are left out of the JSON, and the output is indented.
            string requestJson =
                JsonConvert.SerializeObject(request
                    , new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore
                                                    , Formatting = Formatting.Indented
                                                    });
            
            using (var client = new WebClient())
            {
                client.Headers.Add("Content-Type", "application/json");
                client.Encoding = Encoding.UTF8;
                try
                {
                    PluginContext.Log.Info(requestJson);
                    // UploadString sends the JSON as the body using the UTF-8 encoding set above.
                    string answer = client.UploadString(url, "POST", requestJson);
                    PluginContext.Log.Info(answer);
                    error = null;
                    return answer;
                }
                catch (WebException e)
                {
                    var errorStream = e.Response?.GetResponseStream();
                    if (errorStream != null)
                    {
                        using (e.Response)
                        using (var reader = new StreamReader(errorStream))
                        {
                            error = reader.ReadToEnd();
                            return null;
                        }
                    }
                    error = e.Message;
                    PluginContext.Log.Info(e.ToString());
                    return null;
                }
                catch (Exception e)
                {
                    error = e.Message;
                    PluginContext.Log.Info(e.ToString());
                    return null;
                }
            }
        }

        /// <summary>
        /// There is nothing to release, because each call creates and disposes its own WebClient.
        /// </summary>
        public void Dispose() { }
    }
}
