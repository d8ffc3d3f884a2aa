/*
 * Builds the cashier page in code: a scrolling sign-in panel (team list, hidden empty-team card,
 * hidden PIN card) and a hidden till panel (product search and grid, ticket, payment buttons),
 * both stacked in one root grid and wired to the class's event handlers. On phones the ticket sits
 * below the products; on other devices the two sit side by side at a 3:2 width ratio.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Layouts;

namespace BeltaZo.Views;

public partial class CaissePage : ContentPage
{
    private ScrollView PanneauConnexion;
    private Border CarteAucunMembre;
    private FlexLayout ListeEquipe;
    private Border CartePin;
    private Label LblPinTitre;
    private Entry TxtPin;
    private Label LblPinErreur;
    private Grid PanneauCaisse;
    private Label LblServeur;
    private Entry TxtRecherche;
    private CollectionView ListeProduits;
    private CollectionView ListeTicket;
    private Label LblTotal;
    private Button BtnEspeces;
    private Button BtnMobile;
    private Button BtnCredit;
    private Label LblMessage;

    /// <summary>
    /// Yields null when there is no current application, the key is absent, or the value is not a
    /// T. The property then gets null.
    /// </summary>
    private static T? Ressource<T>(string cle) where T : class
        => Application.Current?.Resources.TryGetValue(cle, out var valeur) == true ? valeur as T : null;

    /// <summary>
    /// Only the phone idiom picks the first value. Tablet, desktop and any other idiom get the
    /// second.
    /// </summary>
    private static T SelonAppareil<T>(T telephone, T autre)
        => DeviceInfo.Idiom == DeviceIdiom.Phone ? telephone : autre;

    /// <summary>
    /// Tells the compiler every listed field is non-null after this call, so each one must be
    /// assigned in the body.
    /// </summary>
    [MemberNotNull(nameof(PanneauConnexion),  nameof(CarteAucunMembre),
                   nameof(ListeEquipe),       nameof(CartePin),
                   nameof(LblPinTitre),       nameof(TxtPin),
                   nameof(LblPinErreur),      nameof(PanneauCaisse),
                   nameof(LblServeur),        nameof(TxtRecherche),
                   nameof(ListeProduits),     nameof(ListeTicket),
                   nameof(LblTotal),          nameof(BtnEspeces),
                   nameof(BtnMobile),         nameof(BtnCredit),
                   nameof(LblMessage))]
    private void InitializeComponent()
    {
        Title = "Caisse";
        BackgroundColor = Ressource<Color>("Fond");

        var racine = new Grid();

        // Panneau de connexion : choix du serveur puis saisie du PIN
        var contenuConnexion = new VerticalStackLayout
        {
            Spacing = 18,
            Padding = SelonAppareil(new Thickness(16, 20, 16, 30), new Thickness(28, 28, 28, 40))
        };

        var enTete = new VerticalStackLayout { Spacing = 2 };
        enTete.Children.Add(new Label
        {
            Style = Ressource<Style>("TitrePage"),
            Text = "Caisse"
        });
        enTete.Children.Add(new Label
        {
            Style = Ressource<Style>("SousTitrePage"),
            Text = "Qui est à la caisse ? Touchez votre nom puis saisissez votre code PIN."
        });
        contenuConnexion.Children.Add(enTete);

        var contenuAucunMembre = new VerticalStackLayout { Spacing = 12 };
        contenuAucunMembre.Children.Add(new Label
        {
            Text = "👥",
            FontSize = 40,
            HorizontalTextAlignment = TextAlignment.Center
        });
        contenuAucunMembre.Children.Add(new Label
        {
            Style = Ressource<Style>("TitreCarte"),
            Text = "Aucun membre dans l'équipe",
            HorizontalTextAlignment = TextAlignment.Center
        });
        contenuAucunMembre.Children.Add(new Label
        {
            Style = Ressource<Style>("TexteVide"),
            Text = "Créez d'abord le gérant, puis les serveurs, dans le menu « Équipe »."
        });
        var btnAllerEquipe = new Button
        {
            Style = Ressource<Style>("BoutonPrincipal"),
            Text = "Aller à l'équipe",
            HorizontalOptions = LayoutOptions.Center
        };
        btnAllerEquipe.Clicked += BtnAllerEquipe_Clicked;
        contenuAucunMembre.Children.Add(btnAllerEquipe);

        CarteAucunMembre = new Border
        {
            Style = Ressource<Style>("Carte"),
            Padding = new Thickness(22),
            IsVisible = false,
            Content = contenuAucunMembre
        };
        contenuConnexion.Children.Add(CarteAucunMembre);

        ListeEquipe = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            JustifyContent = FlexJustify.Start,
            AlignItems = FlexAlignItems.Start
        };
        BindableLayout.SetItemTemplate(ListeEquipe, new DataTemplate(CreerModeleMembre));
        contenuConnexion.Children.Add(ListeEquipe);

        var contenuPin = new VerticalStackLayout { Spacing = 12 };
        LblPinTitre = new Label
        {
            Style = Ressource<Style>("TitreCarte"),
            Text = "Code PIN"
        };
        contenuPin.Children.Add(LblPinTitre);

        TxtPin = new Entry
        {
            Style = Ressource<Style>("ChampQuantite"),
            IsPassword = true,
            Keyboard = Keyboard.Numeric,
            MaxLength = 4,
            Placeholder = "••••",
            BackgroundColor = Colors.Transparent,
            FontSize = 26,
            CharacterSpacing = 10
        };
        TxtPin.Completed += BtnValiderPin_Clicked;
        contenuPin.Children.Add(new Border
        {
            Style = Ressource<Style>("CadreChamp"),
            HeightRequest = 60,
            Content = TxtPin
        });

        LblPinErreur = new Label
        {
            Text = "",
            TextColor = Ressource<Color>("Rouge"),
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            IsVisible = false
        };
        contenuPin.Children.Add(LblPinErreur);

        var boutonsPin = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 10
        };
        var btnAnnulerPin = new Button
        {
            Style = Ressource<Style>("BoutonSecondaire"),
            Text = "Annuler"
        };
        btnAnnulerPin.Clicked += BtnAnnulerPin_Clicked;
        Grid.SetColumn(btnAnnulerPin, 0);
        boutonsPin.Children.Add(btnAnnulerPin);
        var btnValiderPin = new Button
        {
            Style = Ressource<Style>("BoutonPrincipal"),
            Text = "Ouvrir la caisse"
        };
        btnValiderPin.Clicked += BtnValiderPin_Clicked;
        Grid.SetColumn(btnValiderPin, 1);
        boutonsPin.Children.Add(btnValiderPin);
        contenuPin.Children.Add(boutonsPin);

        CartePin = new Border
        {
            Style = Ressource<Style>("Carte"),
            Padding = new Thickness(22),
            IsVisible = false,
            HorizontalOptions = SelonAppareil(LayoutOptions.Fill, LayoutOptions.Start),
            WidthRequest = SelonAppareil(-1d, 420d),
            Content = contenuPin
        };
        contenuConnexion.Children.Add(CartePin);

        PanneauConnexion = new ScrollView { Content = contenuConnexion };
        racine.Children.Add(PanneauConnexion);

        // Panneau de caisse : produits et ticket
        PanneauCaisse = new Grid
        {
            IsVisible = false,
            ColumnDefinitions = SelonAppareil(
                new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star)),
                new ColumnDefinitionCollection(
                    new ColumnDefinition(new GridLength(3, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(2, GridUnitType.Star)))),
            RowDefinitions = SelonAppareil(
                new RowDefinitionCollection(
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(GridLength.Auto)),
                new RowDefinitionCollection(new RowDefinition(GridLength.Star))),
            ColumnSpacing = 16,
            RowSpacing = 10,
            Padding = SelonAppareil(new Thickness(12, 12, 12, 12), new Thickness(24, 20, 24, 20))
        };

        var zoneProduits = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            },
            RowSpacing = 12
        };
        Grid.SetColumn(zoneProduits, 0);
        Grid.SetRow(zoneProduits, 0);

        var barreServeur = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10
        };
        Grid.SetRow(barreServeur, 0);

        var blocServeur = new VerticalStackLayout
        {
            Spacing = 0,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(blocServeur, 0);
        blocServeur.Children.Add(new Label
        {
            Style = Ressource<Style>("Etiquette"),
            Text = "SERVEUR"
        });
        LblServeur = new Label
        {
            Style = Ressource<Style>("TitrePage"),
            Text = "",
            FontSize = 20
        };
        blocServeur.Children.Add(LblServeur);
        barreServeur.Children.Add(blocServeur);

        var btnChangerServeur = new Button
        {
            Style = Ressource<Style>("BoutonPetitNeutre"),
            Text = "Changer de serveur",
            VerticalOptions = LayoutOptions.Center
        };
        btnChangerServeur.Clicked += BtnChangerServeur_Clicked;
        Grid.SetColumn(btnChangerServeur, 1);
        barreServeur.Children.Add(btnChangerServeur);
        zoneProduits.Children.Add(barreServeur);

        TxtRecherche = new Entry
        {
            Style = Ressource<Style>("ChampSaisie"),
            Placeholder = "🔍  Rechercher un produit…"
        };
        TxtRecherche.TextChanged += TxtRecherche_TextChanged;
        var cadreRecherche = new Border
        {
            Style = Ressource<Style>("CadreChamp"),
            BackgroundColor = Ressource<Color>("Carte"),
            Content = TxtRecherche
        };
        Grid.SetRow(cadreRecherche, 1);
        zoneProduits.Children.Add(cadreRecherche);

        ListeProduits = new CollectionView
        {
            SelectionMode = SelectionMode.None,
            ItemsLayout = new GridItemsLayout(ItemsLayoutOrientation.Vertical)
            {
                Span = DeviceInfo.Idiom == DeviceIdiom.Phone ? 2
                     : DeviceInfo.Idiom == DeviceIdiom.Tablet ? 3
                     : DeviceInfo.Idiom == DeviceIdiom.Desktop ? 4 : 1,
                HorizontalItemSpacing = 10,
                VerticalItemSpacing = 10
            },
            EmptyView = new Label
            {
                Style = Ressource<Style>("TexteVide"),
                Text = "Aucun produit. Ajoutez vos produits dans le menu « Produits ».",
                Margin = new Thickness(0, 40, 0, 0)
            },
            ItemTemplate = new DataTemplate(CreerModeleProduit)
        };
        Grid.SetRow(ListeProduits, 2);
        zoneProduits.Children.Add(ListeProduits);
        PanneauCaisse.Children.Add(zoneProduits);

        var carteTicket = new Border
        {
            Style = Ressource<Style>("Carte"),
            Padding = new Thickness(16),
            MaximumHeightRequest = SelonAppareil(380d, 100000d)
        };
        Grid.SetColumn(carteTicket, SelonAppareil(0, 1));
        Grid.SetRow(carteTicket, SelonAppareil(1, 0));

        var zoneTicket = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            },
            RowSpacing = 10
        };

        var enTeteTicket = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        Grid.SetRow(enTeteTicket, 0);
        var lblTicket = new Label
        {
            Style = Ressource<Style>("TitreCarte"),
            Text = "Ticket",
            FontSize = 18,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(lblTicket, 0);
        enTeteTicket.Children.Add(lblTicket);
        var btnVider = new Button
        {
            Style = Ressource<Style>("BoutonPetitDanger"),
            Text = "Vider"
        };
        btnVider.Clicked += BtnVider_Clicked;
        Grid.SetColumn(btnVider, 1);
        enTeteTicket.Children.Add(btnVider);
        zoneTicket.Children.Add(enTeteTicket);

        ListeTicket = new CollectionView
        {
            SelectionMode = SelectionMode.None,
            EmptyView = new Label
            {
                Style = Ressource<Style>("TexteVide"),
                Text = "Touchez un produit pour l'ajouter.",
                Margin = new Thickness(0, 20)
            },
            ItemTemplate = new DataTemplate(CreerModeleLigneTicket)
        };
        Grid.SetRow(ListeTicket, 1);
        zoneTicket.Children.Add(ListeTicket);

        var ligneTotal = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        Grid.SetRow(ligneTotal, 2);
        var lblTotalTitre = new Label
        {
            Style = Ressource<Style>("Etiquette"),
            Text = "TOTAL",
            FontSize = 13,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(lblTotalTitre, 0);
        ligneTotal.Children.Add(lblTotalTitre);
        LblTotal = new Label
        {
            Text = "0 F",
            FontSize = 28,
            FontAttributes = FontAttributes.Bold,
            TextColor = Ressource<Color>("Texte")
        };
        Grid.SetColumn(LblTotal, 1);
        ligneTotal.Children.Add(LblTotal);
        zoneTicket.Children.Add(ligneTotal);

        var boutonsPaiement = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 8
        };
        Grid.SetRow(boutonsPaiement, 3);
        BtnEspeces = new Button
        {
            Style = Ressource<Style>("BoutonPrincipal"),
            Text = "💵  Espèces"
        };
        BtnEspeces.Clicked += BtnEspeces_Clicked;
        Grid.SetColumn(BtnEspeces, 0);
        boutonsPaiement.Children.Add(BtnEspeces);
        BtnMobile = new Button
        {
            Style = Ressource<Style>("BoutonBleu"),
            Text = "📱  Mobile Money"
        };
        BtnMobile.Clicked += BtnMobile_Clicked;
        Grid.SetColumn(BtnMobile, 1);
        boutonsPaiement.Children.Add(BtnMobile);
        zoneTicket.Children.Add(boutonsPaiement);

        BtnCredit = new Button
        {
            Style = Ressource<Style>("BoutonSecondaire"),
            Text = "📒  À crédit (client)"
        };
        BtnCredit.Clicked += BtnCredit_Clicked;
        Grid.SetRow(BtnCredit, 4);
        zoneTicket.Children.Add(BtnCredit);

        LblMessage = new Label
        {
            Text = "",
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center,
            IsVisible = false
        };
        Grid.SetRow(LblMessage, 5);
        zoneTicket.Children.Add(LblMessage);

        carteTicket.Content = zoneTicket;
        PanneauCaisse.Children.Add(carteTicket);
        racine.Children.Add(PanneauCaisse);

        Content = racine;
    }
}
