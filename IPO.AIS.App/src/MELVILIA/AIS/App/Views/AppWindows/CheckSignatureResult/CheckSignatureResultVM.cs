/*
 * Holds the signature-check messages for a result window and a CloseWindow delegate the owner may
 * assign; the constructor keeps the caller's list instance in place of the initial empty one.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace MELVILIA.AIS.App.Views.AppWindows.CheckSignatureResult
{
    public class CheckSignatureResultVM 
    {
        public Action CloseWindow;

        public List<CheckSignatureMessage> Messages { get; } = new List<CheckSignatureMessage>();

        public CheckSignatureResultVM(List<CheckSignatureMessage> checkSignatureMessages)
        {
            Messages = checkSignatureMessages;
        }
    }
}
