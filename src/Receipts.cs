/*
 * Tells the hub that an alert reached this desktop ("received") and that its card is on screen
 * ("shown"). Send is called on the UI thread, so the request runs on a background thread through
 * HubClient's own POST, and a failure is only logged. Test alerts and a signed-out config send
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SirenDesktop
{
    public static class Receipts
    {
        public static void Send(Config config, Alert alert, string kind)
        {
            // A test card never reached the hub, so there is nothing to report on.
            if (alert.IsTest || !config.Ready) return;
            // Read here, so a later change to the config does not reach the worker half-way.
            string url = config.Url, token = config.Token;
            long id = alert.Id;
            new Thread(() =>
            {
                try
                {
                    HubClient.Post(url, "/v1/alerts/" + id + "/receipt", token,
                        new Dictionary<string, object> { { "kind", kind } });
                }
                // Anything escaping a background thread would end the app.
                catch (Exception error) { Config.Log("receipt not sent: " + error.Message); }
            }) { IsBackground = true }.Start();
        }
    }
}
