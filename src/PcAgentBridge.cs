/*
 * Turns each JSON web message from the web client into a dictionary and acts on its "type". "auth"
 * writes the token to a file under Program.BaseAppDir, and ReadSavedAuthToken reads that file
 * back. "notify" opens a toast whose click brings the main window forward, and "voice" and
 * "overlay" pass their values to VoiceOverlayForm's static methods. A missing or unknown type does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BerlogaClient
{
    // Принимает web-сообщения веб-клиента (JSON-объекты с полем "type"): хранит токен входа,
    // который потом берёт окно «Отправить в BEERлогу», показывает уведомления и голосовой оверлей.
    public static class PcAgentBridge
    {
        /// <summary>
        /// The path is rebuilt on every use from Program.BaseAppDir, so the writer and the reader
        /// always agree on it.
        /// </summary>
        private static string TokenPath { get { return Path.Combine(Program.BaseAppDir, "auth_token.txt"); } }

        /// <summary>
        /// Runs on the UI thread, as the web view raises WebMessageReceived there.
        /// </summary>
        public static void HandleWebMessage(Form mainForm, string json)
        {
            var msg = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            switch (Value(msg, "type") as string)
            {
                case "auth":
                    // File.WriteAllText does not create folders, so the folder is made first on a
                    // fresh install.
                    Directory.CreateDirectory(Program.BaseAppDir);
                    // An auth message with no token writes an empty file, so ReadSavedAuthToken
                    // then returns "" rather than null.
                    File.WriteAllText(TokenPath, Value(msg, "token") as string ?? "");
                    break;
                case "notify":
                    new ToastPopupForm(Value(msg, "title") as string, Value(msg, "body") as string, () => BringForward(mainForm)).Show();
                    break;
                case "voice":
                    VoiceOverlayForm.UpdateContent(Value(msg, "room") as string, Value(msg, "lines") as string);
                    break;
                case "overlay":
                    // Only a JSON boolean true enables the overlay. A string "true", a number or a
                    // missing field all disable it.
                    VoiceOverlayForm.SetOverlayEnabled(true.Equals(Value(msg, "enabled")));
                    break;
            }
        }

        public static string ReadSavedAuthToken()
        {
            // Null means no auth message has ever been saved.
            return File.Exists(TokenPath) ? File.ReadAllText(TokenPath) : null;
        }

        private static void BringForward(Form mainForm)
        {
            // Activate alone does not restore a minimised window, so the state is reset first.
            if (mainForm.WindowState == FormWindowState.Minimized) mainForm.WindowState = FormWindowState.Normal;
            mainForm.Activate();
        }

        private static object Value(Dictionary<string, object> msg, string key)
        {
            object v;
            // A missing key leaves v null, and the "as string" casts in the callers then give
            // null.
            msg.TryGetValue(key, out v);
            return v;
        }
    }
}
