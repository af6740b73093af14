/*
 * Defines the UI callbacks that work steps use to report progress and prompt the user. Each prompt
 * delivers the user's answer through a continuation delegate rather than a return value, so the
 * work that depends on that answer runs inside the callback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using WindowCapture.Models;

namespace WindowCapture.UI
{
    internal interface IDocumentHost
    {
        void Begin(string title, string kind);
        /// <summary>
        /// The Color sets the tone in which the status text is shown.
        /// </summary>
        void Status(string text, Color tone);
        void Finish(string text, Color tone);
        void Ask(string title, string text, string yes, string no,
                 Action<bool> then);
        void Plan(AssemblyPlan plan, Action<AssemblyPlan> then);
        void Summary(SubmitView.Summary summary, WorkKind kind);
        void ChooseKind(Action<WorkKind> then);
        void ShowText(string title, string text, string action,
                      Action<bool> then);
        void ShowChoice(string title, string text, string[] actions,
                        Action<int> then);
        void AskText(string title, string text, string initial, string yes,
                     Action<string> then);
        void TitlePage(Action<bool> then);
        void PickTemplate(Action<bool> then);
        void NormReport(Integration.NormControl.Result report, Action<bool> then);
        void BibliographyOptions(Action<BibliographyOptions> then);
        /// <summary>
        /// The selected entries come back as a list through the callback.
        /// </summary>
        void BibliographyPick(BibliographyPlan plan,
                              Action<List<BibliographyEntry>> then);
    }
}
