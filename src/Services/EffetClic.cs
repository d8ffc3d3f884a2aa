/*
 * Gives buttons press feedback through an attached boolean property: once it is true, the button's
 * Pressed, Released and Clicked events are hooked so a press shrinks it to 95% and dims it, and a
 * release restores full opacity and springs it back. ActiverPourTousLesBoutons adds a handler
 * mapping that turns the property on for each Button a ButtonHandler maps, so it has to run before
 * those buttons get their handlers. Pulser plays a one-off shrink-and-return on any element.
 */
namespace BeltaZo.Services;
public static class EffetClic
{
    public static readonly Microsoft.Maui.Controls.BindableProperty ActifProperty =
        Microsoft.Maui.Controls.BindableProperty.CreateAttached(
            "Actif", typeof(bool), typeof(EffetClic), false,
            propertyChanged: QuandActifChange);
    public static bool GetActif(Microsoft.Maui.Controls.BindableObject b) =>
        (bool)b.GetValue(ActifProperty);
    public static void SetActif(Microsoft.Maui.Controls.BindableObject b, bool valeur) =>
        b.SetValue(ActifProperty, valeur);
    public static void ActiverPourTousLesBoutons()
    {
        Microsoft.Maui.Handlers.ButtonHandler.Mapper.AppendToMapping(
            "EffetClic", (handler, vue) =>
            {
                if (vue is Microsoft.Maui.Controls.Button b && !GetActif(b)) SetActif(b, true);
            });
    }
    private static void QuandActifChange(Microsoft.Maui.Controls.BindableObject b,
        object? ancien, object? nouveau)
    {
        if (b is not Microsoft.Maui.Controls.Button c) return;
        // Unsubscribing first keeps each handler attached at most once, whether the value turns
        // on, turns off or is set again.
        c.Pressed -= Enfoncer;
        c.Released -= Relacher;
        c.Clicked -= Relacher;
        if ((bool)nouveau!)
        {
            c.Pressed += Enfoncer;
            c.Released += Relacher;
            c.Clicked += Relacher;
        }
    }
    private static void Enfoncer(object? sender, System.EventArgs e)
    {
        if (sender is not Microsoft.Maui.Controls.VisualElement v) return;
        // Stopping a running scale animation makes a new press start from the current scale
        // instead of competing with a spring-back.
        v.AbortAnimation("ScaleTo");
        v.ScaleTo(0.95, 70, Microsoft.Maui.Easing.CubicOut);
        v.Opacity = 0.85;
    }
    private static void Relacher(object? sender, System.EventArgs e)
    {
        if (sender is not Microsoft.Maui.Controls.VisualElement v) return;
        v.Opacity = 1.0;
        // Stops a shrink still running, then skips the spring-back when the scale is already
        // within 0.001 of 1, to avoid an animation that does nothing.
        v.AbortAnimation("ScaleTo");
        if (System.Math.Abs(v.Scale - 1.0) > 0.001)
            v.ScaleTo(1.0, 120, Microsoft.Maui.Easing.SpringOut);
    }
    /// <summary>
    /// Shrinks to 94% in 60 ms, then springs back in 120 ms; if either animation throws, the scale
    /// is forced back to 1 so the element is not left shrunk.
    /// </summary>
    public static async System.Threading.Tasks.Task Pulser(Microsoft.Maui.Controls.VisualElement v)
    {
        try
        {
            v.AbortAnimation("ScaleTo");
            await v.ScaleTo(0.94, 60, Microsoft.Maui.Easing.CubicOut);
            await v.ScaleTo(1.0, 120, Microsoft.Maui.Easing.SpringOut);
        }
        catch { v.Scale = 1.0; }
    }
}
