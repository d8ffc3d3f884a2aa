// Stand-in for the start-up that Windows' MAUI platform does: it builds the app, makes its
// window and starts it, and lets a caller read and answer the dialog a page waits on.
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;

namespace BeltaZo.Hote;

public static class Demarrage
{
    /// <summary>Builds the app as the Windows head does, makes its window and starts it.</summary>
    public static Window Lancer()
    {
        MauiApp mauiApp = MauiProgram.CreateMauiApp();
        var app = (IApplication)mauiApp.Services.GetRequiredService<IApplication>();
        var fenetre = (Window)app.CreateWindow(new ActivationState(new MauiContext(mauiApp.Services)));
        ((IWindow)fenetre).Created();
        return fenetre;
    }

    /// <summary>The visible texts and buttons of a page, in the order they stand.</summary>
    public static IEnumerable<string> Textes(Element element)
    {
        if (element is VisualElement { IsVisible: false })
            yield break;
        switch (element)
        {
            case Button bouton when !string.IsNullOrWhiteSpace(bouton.Text):
                yield return $"[{bouton.Text}]";
                break;
            case Label label when label.FormattedText is not null:
                yield return string.Concat(label.FormattedText.Spans.Select(s => s.Text));
                break;
            case Label label when !string.IsNullOrWhiteSpace(label.Text):
                yield return label.Text;
                break;
        }
        foreach (var enfant in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            foreach (var texte in Textes(enfant))
                yield return texte;
    }
}

/// <summary>
/// With no platform, DisplayAlert, DisplayPromptAsync and DisplayActionSheet are queued on the
/// page; this reads the oldest one and answers it.
/// </summary>
public static class Dialogues
{
    private static List<Action> EnFile(Page page)
        => (List<Action>)typeof(Page).GetField("_pendingActions", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(page)!;

    /// <summary>AlertArguments, PromptArguments or ActionSheetArguments of the oldest dialog, or null.</summary>
    public static object? EnAttente(Page page)
    {
        var action = EnFile(page).FirstOrDefault();
        return action?.Target?.GetType().GetFields()
            .Select(f => f.GetValue(action.Target))
            .FirstOrDefault(v => v is AlertArguments or PromptArguments or ActionSheetArguments);
    }

    /// <summary>Answers the oldest dialog: true/false for an alert, the text or button for the others.</summary>
    public static void Repondre(Page page, object? reponse)
    {
        object arguments = EnAttente(page) ?? throw new InvalidOperationException("Aucun dialogue en attente.");
        EnFile(page).RemoveAt(0);
        switch (arguments)
        {
            case AlertArguments alerte: alerte.SetResult(reponse is true); break;
            case PromptArguments saisie: saisie.SetResult(reponse as string); break;
            case ActionSheetArguments choix: choix.SetResult(reponse as string); break;
        }
    }
}
