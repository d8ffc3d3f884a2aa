using BeltaZo.ViewModels;
using Microsoft.Maui.Devices;

namespace BeltaZo.Views;

public partial class CaissePage : ContentPage
{
    public CaissePage(CaissePageViewModel vm)
    {
        // A failure here is reported as an alert instead of crashing, but the page may then show
        // without its layout or binding context.
        try
        {
            InitializeComponent();
            BindingContext = vm;
        }
        catch (Exception ex)
        {
            DiagnosticsApp.Alert("Init CaissePage", ex.Message);
        }
    }


    /// <summary>
    /// A display change, such as a rotation, asks the view model to recompute its columns; errors
    /// are swallowed so a resize never interrupts the till.
    /// </summary>
    private void OnDeviceDisplayInfoChanged(object? sender, System.EventArgs e)
    {
        try
        {
            if (BindingContext is CaissePageViewModel vm)
                vm.RafraichirColonnes();
        }
        catch { }
    }

    private void BtnPlus_Clicked(object? sender, System.EventArgs e)
    {
        try
        {
            // The button's binding context is the row's item, inherited from the template root;
            // anything else is ignored rather than failing.
            if ((sender as Button)?.BindingContext is PanierItemViewModel item)
                item.IncrementerCommand.Execute(null);
        }
        catch (Exception ex) { DiagnosticsApp.Alert("BtnPlus_Clicked", ex.Message); }
    }

    private void BtnMoins_Clicked(object? sender, System.EventArgs e)
    {
        try
        {
            if ((sender as Button)?.BindingContext is PanierItemViewModel item)
                item.DecrementerCommand.Execute(null);
        }
        catch (Exception ex) { DiagnosticsApp.Alert("BtnMoins_Clicked", ex.Message); }
    }

    /// <summary>
    /// Each row is built in code by this factory, so every row gets its own controls and its own
    /// Clicked handlers.
    /// </summary>
    private DataTemplate CreerModeleLignePanier() => new DataTemplate(CreerLignePanier);

    private View CreerLignePanier()
    {
        var ligne = new VerticalStackLayout();

        // Column 0 takes the remaining width and the four Auto columns size to the buttons and
        // labels, so a long name is cut by tail truncation instead of pushing the controls off
        // screen.
        var grille = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 6,
            Padding = new Thickness(0, 8)
        };

        var infos = new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            Spacing = 0
        };
        Grid.SetColumn(infos, 0);

        var libelle = new Label
        {
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        libelle.SetBinding(Label.TextProperty, new Binding("Libelle"));
        libelle.SetValue(Label.TextColorProperty, Ressource("Texte"));
        infos.Children.Add(libelle);

        var prixUnitaire = new Label
        {
            FontSize = 12
        };
        prixUnitaire.SetBinding(Label.TextProperty, new Binding("PrixUnitaireTexte"));
        prixUnitaire.SetValue(Label.TextColorProperty, Ressource("Texte2"));
        infos.Children.Add(prixUnitaire);

        grille.Children.Add(infos);

        var btnMoins = new Button
        {
            Text = "−",
            WidthRequest = 38,
            Padding = new Thickness(0),
            FontSize = 18
        };
        Grid.SetColumn(btnMoins, 1);
        btnMoins.SetValue(VisualElement.StyleProperty, Ressource("BoutonPetitNeutre"));
        btnMoins.Clicked += BtnMoins_Clicked;
        grille.Children.Add(btnMoins);

        var quantite = new Label
        {
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            WidthRequest = 30,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(quantite, 2);
        quantite.SetBinding(Label.TextProperty, new Binding("Quantite"));
        quantite.SetValue(Label.TextColorProperty, Ressource("Texte"));
        grille.Children.Add(quantite);

        var btnPlus = new Button
        {
            Text = "+",
            WidthRequest = 38,
            Padding = new Thickness(0),
            FontSize = 18
        };
        Grid.SetColumn(btnPlus, 3);
        btnPlus.SetValue(VisualElement.StyleProperty, Ressource("BoutonPetit"));
        btnPlus.Clicked += BtnPlus_Clicked;
        grille.Children.Add(btnPlus);

        // The subtotal column is narrower on phones (72 against 86) so the star column holding the
        // item name keeps enough width before truncating.
        var sousTotal = new Label
        {
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            WidthRequest = DeviceInfo.Idiom == DeviceIdiom.Phone ? 72 : 86,
            HorizontalTextAlignment = TextAlignment.End,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(sousTotal, 4);
        sousTotal.SetBinding(Label.TextProperty, new Binding("SousTotalTexte"));
        sousTotal.SetValue(Label.TextColorProperty, Ressource("VertFonce"));
        grille.Children.Add(sousTotal);

        ligne.Children.Add(grille);

        // Separator drawn under every row, styled from resources.
        var separation = new BoxView();
        separation.SetValue(VisualElement.StyleProperty, Ressource("Separation"));
        ligne.Children.Add(separation);

        return ligne;
    }

    /// <summary>
    /// Looks up a resource by key on the page first, then in the application dictionary, so a
    /// page-level entry overrides an app-wide one. Returns null when neither has the key, which
    /// leaves the property unset or cleared rather than throwing.
    /// </summary>
    private object? Ressource(string cle)
    {
        if (Resources.TryGetValue(cle, out var valeur))
            return valeur;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(cle, out valeur))
            return valeur;
        return null;
    }
}
