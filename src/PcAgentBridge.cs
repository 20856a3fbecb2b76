using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BerlogaClient
{
    // Принимает web-сообщения веб-клиента (JSON-объекты с полем "type") и хранит токен входа,
    // который потом берёт окно «Отправить в BEERлогу».
    public static class PcAgentBridge
    {
        private static string TokenPath { get { return Path.Combine(Program.BaseAppDir, "auth_token.txt"); } }

        /// <summary>
        /// Runs on the UI thread, as the web view raises WebMessageReceived there.
        /// </summary>
        public static void HandleWebMessage(Form mainForm, string json)
        {
            var msg = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            switch (Field(msg, "type"))
            {
                case "auth":
                    Directory.CreateDirectory(Program.BaseAppDir);
                    File.WriteAllText(TokenPath, Field(msg, "token") ?? "");
                    break;
            }
        }

        public static string ReadSavedAuthToken()
        {
            return File.Exists(TokenPath) ? File.ReadAllText(TokenPath) : null;
        }

        private static string Field(Dictionary<string, object> msg, string key)
        {
            object v;
            return msg.TryGetValue(key, out v) ? v as string : null;
        }
    }
}
