/*
 * Sends one SMS by posting the phone number and text as a form to an HTTP gateway, then returns
 * success plus a message. SendSms checks the URL, creates a new HttpClient for each call, adds
 * Basic authentication when a user is given, and blocks on the async send. Either the response or
 * any exception is turned into the out message.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace DraveLio
{
    /// <summary>
    /// 短信网关：按 SmsConfig 里配置的网关地址和账号发送一条短信
    /// </summary>
    public static class SmsGatewayHelper
    {
        /// <summary>
        /// POST phone / message（表单编码）到 gatewayUrl；填了账号时带 Basic 认证。
        /// 网关返回 2xx 视为成功；msg 为网关返回的内容（失败时带状态码或异常信息）。
        /// </summary>
        public static bool SendSms(string gatewayUrl, string authUser, string authPassword, string phone, string message, int timeoutMs, out string msg)
        {
            // msg gets a value first, so every return path leaves the out parameter set.
            msg = "";
            if (string.IsNullOrWhiteSpace(gatewayUrl))
            {
                msg = Lang.TMulti("shopinfo.sms.msg_gateway_required", "请先填写网关地址");
                return false;
            }

            try
            {
                using (HttpClient http = new HttpClient())
                {
                    // A zero or negative timeout falls back to 5000 ms, so timeoutMs = 0 gives a
                    // 5-second limit.
                    http.Timeout = TimeSpan.FromMilliseconds(timeoutMs > 0 ? timeoutMs : 5000);

                    using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, gatewayUrl.Trim()))
                    {
                        if (!string.IsNullOrEmpty(authUser))
                        {
                            // The token is Base64 of "user:password" in UTF-8, and a null password
                            // counts as empty. A null or empty user sends no Authorization header.
                            string token = Convert.ToBase64String(Encoding.UTF8.GetBytes(authUser + ":" + (authPassword ?? "")));
                            req.Headers.Authorization = new AuthenticationHeaderValue("Basic", token);
                        }

                        req.Content = new FormUrlEncodedContent(new[]
                        {
                            new KeyValuePair<string, string>("phone", phone ?? ""),
                            new KeyValuePair<string, string>("message", message ?? "")
                        });

                        using (HttpResponseMessage resp = http.SendAsync(req).GetAwaiter().GetResult())
                        {
                            string body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                            // On failure the message is the status code, the reason and the body,
                            // for example "500 Internal Server Error" followed by the body. Trim
                            // drops the trailing line break when the body is empty.
                            msg = resp.IsSuccessStatusCode ? body : ((int)resp.StatusCode + " " + resp.ReasonPhrase + "\r\n" + body).Trim();
                            return resp.IsSuccessStatusCode;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // GetBaseException reports the innermost exception's message, so a wrapped network
                // error shows its root cause.
                msg = ex.GetBaseException().Message;
                return false;
            }
        }
    }
}
