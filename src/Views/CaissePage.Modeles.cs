/*
 * Builds, in code, the views for three kinds of item on the till page: a ticket row, a team member
 * tile and a product card. Each factory returns new controls whose texts, visibility and button
 * captions bind by property name to whatever object becomes the view's BindingContext, and wires
 * their clicks and taps to the page's handlers. Colours and styles come from Ressource, which
 * reads the page's resources and then the application's. DeviceInfo.Idiom is read once, while each
 * view is built, to size the subtotal column and the product image area.
 */
using Microsoft.Maui.Devices;

namespace BeltaZo.Views;

public partial class CaissePage : ContentPage
{
    /// <summary>
    /// Each row is built in code by this factory, so every row gets its own controls and its own
    /// Clicked handlers.
    /// </summary>
    private View CreerModeleLigneTicket()
    {
        // The outer vertical stack puts the separator under the grid, so each row is the grid
        // followed by its line.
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
        // Name and unit price stack in the star column, which is the only one that shrinks.
        Grid.SetColumn(infos, 0);

        var libelle = new Label
        {
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        libelle.SetBinding(Label.TextProperty, new Binding("Libelle"));
        // The colour is looked up once, when the row is built, so a later change to the Texte
        // entry does not reach a row that already exists.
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
        // Unlike the product buttons, these set no CommandParameter, so they reach their row only
        // through the BindingContext they inherit from it.
        Grid.SetColumn(btnMoins, 1);
        // Minus takes the neutral small style and plus takes the plain one, so the two stand
        // apart.
        btnMoins.SetValue(VisualElement.StyleProperty, Ressource("BoutonPetitNeutre"));
        btnMoins.Clicked += BtnMoins_Clicked;
        grille.Children.Add(btnMoins);

        // A fixed width of 30 keeps the plus button and the subtotal in place as the quantity goes
        // from one digit to two.
        var quantite = new Label
        {
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            WidthRequest = 30,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(quantite, 2);
        // Quantite is bound directly to Text, so the value's own conversion to text is what
        // appears, with no format applied.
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

        // The grid is added only after all five cells are filled. Each cell's column was set with
        // Grid.SetColumn, and the info stack stays in column 0.
        ligne.Children.Add(grille);

        // Separator drawn under every row, styled from resources.
        var separation = new BoxView();
        separation.SetValue(VisualElement.StyleProperty, Ressource("Separation"));
        ligne.Children.Add(separation);

        return ligne;
    }

    /// <summary>
    /// Tile of one team member on the sign-in panel; a tap picks the member for the PIN.
    /// </summary>
    private View CreerModeleMembre()
    {
        var initiale = new Label
        {
            FontSize = 22,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        initiale.SetBinding(Label.TextProperty, new Binding("Initiale"));
        initiale.SetValue(Label.TextColorProperty, Ressource("VertFonce"));

        var nom = new Label
        {
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        nom.SetBinding(Label.TextProperty, new Binding("Nom"));
        nom.SetValue(Label.TextColorProperty, Ressource("Texte"));

        var role = new Label
        {
            FontSize = 12,
            HorizontalTextAlignment = TextAlignment.Center
        };
        role.SetBinding(Label.TextProperty, new Binding("RoleTexte"));
        role.SetValue(Label.TextColorProperty, Ressource("Texte2"));

        // The initial sits inside a Border styled IconeRonde, centred above the name and role.
        var icone = new Border { HorizontalOptions = LayoutOptions.Center, Content = initiale };
        icone.SetValue(VisualElement.StyleProperty, Ressource("IconeRonde"));

        // A fixed 150 width with right and bottom margins of 10 spaces the tiles evenly in
        // whatever layout hosts them.
        var tuile = new Border
        {
            WidthRequest = 150,
            Margin = new Thickness(0, 0, 10, 10),
            Padding = new Thickness(14),
            Content = new VerticalStackLayout { Spacing = 6, Children = { icone, nom, role } }
        };
        tuile.SetValue(VisualElement.StyleProperty, Ressource("Carte"));
        var tap = new TapGestureRecognizer();
        // The "." path binds the parameter to the member item itself, so the tap hands that object
        // to Membre_Tapped.
        tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
        tap.Tapped += Membre_Tapped;
        tuile.GestureRecognizers.Add(tap);
        return tuile;
    }

    /// <summary>
    /// Card of one product: photo or initial, name, stock, then the price, or the Dose and Btl
    /// buttons for a product sold by the dose. A tap on the card adds it to the ticket.
    /// </summary>
    private View CreerModeleProduit()
    {
        var image = new Image { Aspect = Aspect.AspectFit, Margin = new Thickness(6) };
        image.SetBinding(Image.SourceProperty, new Binding("CheminImage"));
        // The image and the initial share the grid's single cell. Their visibility comes from two
        // separate properties, AvecImage and SansImage.
        image.SetBinding(IsVisibleProperty, new Binding("AvecImage"));

        var initiale = new Label
        {
            FontSize = 34,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        initiale.SetBinding(Label.TextProperty, new Binding("Initiale"));
        initiale.SetBinding(IsVisibleProperty, new Binding("SansImage"));
        initiale.SetValue(Label.TextColorProperty, Ressource("Texte3"));

        // The image area is 96 high on phones and 118 elsewhere.
        var zoneImage = new Grid
        {
            HeightRequest = DeviceInfo.Idiom == DeviceIdiom.Phone ? 96 : 118,
            Children = { image, initiale }
        };
        zoneImage.SetValue(VisualElement.BackgroundColorProperty, Ressource("Fond"));
        // While AvecImage is true, this trigger gives the area a black background behind the photo
        // instead of the Fond colour.
        var fondPhoto = new DataTrigger(typeof(Grid)) { Binding = new Binding("AvecImage"), Value = true };
        fondPhoto.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Black });
        zoneImage.Triggers.Add(fondPhoto);

        // A name may take up to two lines before the tail is cut.
        var nom = new Label
        {
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            MaxLines = 2,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        nom.SetBinding(Label.TextProperty, new Binding("Nom"));
        nom.SetValue(Label.TextColorProperty, Ressource("Texte"));

        var stock = new Label { FontSize = 11 };
        stock.SetBinding(Label.TextProperty, new Binding("StockTexte"));
        stock.SetValue(Label.TextColorProperty, Ressource("Texte3"));

        var prix = new Label();
        prix.SetValue(VisualElement.StyleProperty, Ressource("MontantVert"));
        // The size is set locally, so it takes precedence over any font size in the MontantVert
        // style.
        prix.FontSize = 15;
        prix.SetBinding(Label.TextProperty, new Binding("PrixTexte"));
        // The plain price shows only when SansDose is true. The Dose and Btl grid below is tied to
        // AvecDose instead.
        prix.SetBinding(IsVisibleProperty, new Binding("SansDose"));

        // Dose and Btl buttons differ only in style, text and handler; both carry the product.
        Button BoutonUnite(string style, string texte, EventHandler clic)
        {
            var bouton = new Button { FontSize = 12, Padding = new Thickness(4, 0) };
            bouton.SetValue(VisualElement.StyleProperty, Ressource(style));
            // The caption is a binding path and not a literal, so each product supplies its own
            // button texts through its BoutonDose and BoutonBouteille properties.
            bouton.SetBinding(Button.TextProperty, new Binding(texte));
            // Like the tap on the card, each button carries the product item as its
            // CommandParameter, so its handler can tell which product was chosen.
            bouton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            bouton.Clicked += clic;
            return bouton;
        }
        // Dose stays in the default column 0 and Btl moves to column 1. The two star columns split
        // the card's width equally.
        var btnDose = BoutonUnite("BoutonPetit", "BoutonDose", BtnDose_Clicked);
        var btnBouteille = BoutonUnite("BoutonPetitNeutre", "BoutonBouteille", BtnBouteille_Clicked);
        Grid.SetColumn(btnBouteille, 1);

        var boutons = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 6,
            Children = { btnDose, btnBouteille }
        };
        boutons.SetBinding(IsVisibleProperty, new Binding("AvecDose"));

        // The border has zero padding so the image area reaches its edges. The inner stack carries
        // the 10, 8, 10, 10 padding for the texts.
        var carte = new Border
        {
            Padding = new Thickness(0),
            Content = new VerticalStackLayout
            {
                Spacing = 0,
                Children =
                {
                    zoneImage,
                    new VerticalStackLayout
                    {
                        Padding = new Thickness(10, 8, 10, 10),
                        Spacing = 4,
                        Children = { nom, stock, prix, boutons }
                    }
                }
            }
        };
        carte.SetValue(VisualElement.StyleProperty, Ressource("Carte"));
        var tap = new TapGestureRecognizer();
        tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
        // A tap anywhere on the card raises Produit_Tapped with the product as parameter.
        tap.Tapped += Produit_Tapped;
        carte.GestureRecognizers.Add(tap);
        return carte;
    }

    /// <summary>
    /// Looks up a resource by key on the page first, then in the application dictionary, so a
    /// page-level entry overrides an app-wide one. Returns null when neither has the key, which
    /// leaves the property unset or cleared rather than throwing.
    /// </summary>
    private object? Ressource(string cle)
    {
        // The page's own dictionary is read first, so its entry wins over the application's entry
        // with the same key.
        if (Resources.TryGetValue(cle, out var valeur))
            return valeur;
        // When there is no current Application, only the page's resources are searched and a
        // missing key returns null.
        if (Application.Current != null && Application.Current.Resources.TryGetValue(cle, out valeur))
            return valeur;
        // Null passed to SetValue sets that property to null. For a style, this means the control
        // keeps its default look.
        return null;
    }
}
