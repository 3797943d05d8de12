/*
 * Builds the login page in code and binds its inputs, links and buttons to the view model given to
 * the constructor. When the page appears, it runs the view model's initial command and then checks
 * for a saved password. Ticking the remember box repeats that check. The password area holds a
 * disabled masked field and an editable one, each shown by its own view model flag.
 */
using CommunityToolkit.Maui.Behaviors;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using JALRONO.Resources.Languages;
using JALRONO.ViewModels;
using Syncfusion.Maui.Core;
using Syncfusion.Maui.Inputs;

namespace JALRONO.Views;

public partial class LoginView : ContentPage {
	readonly LoginViewModel _viewModel;

	public LoginView(LoginViewModel vm) {
		InitializeComponent();
		_viewModel = vm;
		// Child elements inherit this context, so every binding path set in InitializeComponent
		// resolves against the view model.
		BindingContext = vm;
	}

	protected override async void OnAppearing() {
		base.OnAppearing();
		// Awaited first, so the saved-password check starts only after the initial command
		// completes.
		await _viewModel.ComandoInicialCommand.ExecuteAsync(null);
		await _viewModel.RevisarContrasenaGuardadaAsync();
	}

	/// <summary>Ticking "remember" offers the saved password again when one is stored.</summary>
	private async void OnRecordarAccesoCheckedChanged(object? sender, CheckedChangedEventArgs e) {
		if (e.Value)
			await _viewModel.RevisarContrasenaGuardadaAsync();
	}

	private static object FindStaticResource(string key) => Application.Current.Resources[key];

	private static void SetPrimaryThemeColor(BindableObject target, BindableProperty property) {
		// The light theme uses VerdeOscuroRX and the dark theme uses BlancoRX.
		target.SetAppThemeColor(property, (Color)FindStaticResource("VerdeOscuroRX"), (Color)FindStaticResource("BlancoRX"));
	}

	private static Label CreateFieldIcon(string glyph) {
		var icon = new Label {
			Text = glyph,
			FontFamily = "MaterialSymbols",
			FontSize = 20.0,
			VerticalOptions = LayoutOptions.Center,
			HorizontalOptions = LayoutOptions.Center
		};
		Grid.SetColumn(icon, 0);
		SetPrimaryThemeColor(icon, Label.TextColorProperty);
		return icon;
	}

	private static Label CreateSeparator() {
		var separator = new Label {
			Text = "|",
			FontSize = 12.0
		};
		separator.SetAppThemeColor(Label.TextColorProperty, Color.FromArgb("#777777"), Color.FromArgb("#AFAFAF"));
		return separator;
	}

	private static Label CreateLinkLabel(string text, string commandPath) {
		var link = new Label {
			Text = text,
			FontSize = 12.0,
			TextDecorations = TextDecorations.Underline
		};
		SetPrimaryThemeColor(link, Label.TextColorProperty);
		var tap = new TapGestureRecognizer();
		tap.SetBinding(TapGestureRecognizer.CommandProperty, commandPath);
		link.GestureRecognizers.Add(tap);
		return link;
	}

	/// <summary>
	/// The scrollable form row takes the remaining height, while the support footer and message
	/// banner rows size to their content.
	/// </summary>
	private void InitializeComponent() {
		HideSoftInputOnTapped = true;

		Behaviors.Add(new StatusBarBehavior {
			StatusBarColor = (Color)FindStaticResource("NegroRX"),
			StatusBarStyle = StatusBarStyle.Default
		});

		var rootGrid = new Grid {
			RowDefinitions = new RowDefinitionCollection(
				new RowDefinition(GridLength.Star),
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Auto))
		};

		var scrollView = new ScrollView();
		Grid.SetRow(scrollView, 0);

		var contentGrid = new Grid {
			RowDefinitions = new RowDefinitionCollection(
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Auto))
		};

		// Header: logo and credits
		var headerStack = new VerticalStackLayout {
			HorizontalOptions = LayoutOptions.Center,
			Spacing = 0.0,
			Margin = new Thickness(0.0, -10.0, 0.0, 0.0)
		};
		Grid.SetRow(headerStack, 0);

		var logo = new Image {
			Aspect = Aspect.AspectFit,
			HeightRequest = 90.0,
			WidthRequest = 90.0,
			Margin = new Thickness(0.0, 0.0, 0.0, 0.0)
		};
		logo.SetAppTheme<ImageSource>(Image.SourceProperty, "logo.png", "logoblanco.png");
		headerStack.Children.Add(logo);

		var poweredBySpan = new Span {
			Text = "Powered by ",
			FontSize = 12.0,
			FontAutoScalingEnabled = false
		};
		poweredBySpan.SetAppThemeColor(Span.TextColorProperty, Color.FromArgb("#6B7280"), Color.FromArgb("#9CA3AF"));

		var companySpan = new Span {
			Text = "Nimbusoft",
			FontSize = 14.0,
			FontAutoScalingEnabled = false,
			FontAttributes = FontAttributes.Bold,
			TextColor = (Color)FindStaticResource("VerdeOscuroRX")
		};

		var poweredByFormatted = new FormattedString();
		poweredByFormatted.Spans.Add(poweredBySpan);
		poweredByFormatted.Spans.Add(companySpan);

		var poweredByLabel = new Label {
			HorizontalTextAlignment = TextAlignment.Center,
			HorizontalOptions = LayoutOptions.Center,
			Margin = new Thickness(0.0, 0.0, 0.0, 0.0),
			Opacity = 0.9,
			FontAutoScalingEnabled = false,
			FormattedText = poweredByFormatted
		};
		headerStack.Children.Add(poweredByLabel);
		contentGrid.Children.Add(headerStack);

		// Form
		var formStack = new StackLayout {
			Orientation = StackOrientation.Vertical,
			HorizontalOptions = LayoutOptions.Fill,
			Margin = new Thickness(15.0, 20.0, 15.0, 0.0)
		};
		Grid.SetRow(formStack, 1);

		// User name
		var usuarioGrid = new Grid {
			ColumnDefinitions = new ColumnDefinitionCollection(
				new ColumnDefinition(new GridLength(20.0)),
				new ColumnDefinition(GridLength.Star)),
			ColumnSpacing = 10.0,
			Margin = new Thickness(0.0, 12.0, 0.0, 0.0)
		};
		usuarioGrid.Children.Add(CreateFieldIcon("\uE7FD"));

		var usuarioStack = new VerticalStackLayout { Spacing = 0.0 };
		Grid.SetColumn(usuarioStack, 1);
		usuarioStack.Children.Add(new Label {
			Text = AppResources.Usuario,
			Style = (Style)FindStaticResource("RxLabelCampoFormulario")
		});

		var usuarioEntry = new Entry {
			Style = (Style)FindStaticResource("RxEntryStyle"),
			AutomationId = "LoginUsuarioEntry"
		};
		usuarioEntry.SetBinding(Entry.TextProperty, nameof(LoginViewModel.Username));

		var usuarioInputLayout = new SfTextInputLayout {
			Hint = AppResources.Usuario,
			Style = (Style)FindStaticResource("RxTextInputLayoutStyle"),
			Content = usuarioEntry
		};
		usuarioStack.Children.Add(usuarioInputLayout);
		usuarioGrid.Children.Add(usuarioStack);
		formStack.Children.Add(usuarioGrid);

		// Password
		var passwordGrid = new Grid {
			ColumnDefinitions = new ColumnDefinitionCollection(
				new ColumnDefinition(new GridLength(20.0)),
				new ColumnDefinition(GridLength.Star)),
			ColumnSpacing = 10.0,
			Margin = new Thickness(0.0, 0.0, 0.0, 0.0)
		};
		passwordGrid.Children.Add(CreateFieldIcon("\uE897"));

		var passwordStack = new VerticalStackLayout { Spacing = 0.0 };
		Grid.SetColumn(passwordStack, 1);
		passwordStack.Children.Add(new Label {
			Text = AppResources.Contraseña,
			Style = (Style)FindStaticResource("RxLabelCampoFormulario")
		});

		var savedPasswordEntry = new Entry {
			Style = (Style)FindStaticResource("RxEntryStyle"),
			Text = "••••••••",
			IsEnabled = false
		};
		var savedPasswordInputLayout = new SfTextInputLayout {
			Hint = AppResources.Contraseña,
			Style = (Style)FindStaticResource("RxPasswordTextInputLayoutStyle"),
			Content = savedPasswordEntry
		};
		savedPasswordInputLayout.SetBinding(VisualElement.IsVisibleProperty, nameof(LoginViewModel.HayContrasenaGuardada));
		passwordStack.Children.Add(savedPasswordInputLayout);

		var passwordEntry = new Entry {
			Style = (Style)FindStaticResource("RxPasswordEntryStyle"),
			AutomationId = "LoginPasswordEntry"
		};
		passwordEntry.SetBinding(Entry.TextProperty, nameof(LoginViewModel.Password));
		var passwordInputLayout = new SfTextInputLayout {
			Hint = AppResources.Contraseña,
			Style = (Style)FindStaticResource("RxPasswordTextInputLayoutStyle"),
			Content = passwordEntry
		};
		passwordInputLayout.SetBinding(VisualElement.IsVisibleProperty, nameof(LoginViewModel.PuedeEditarContrasena));
		passwordStack.Children.Add(passwordInputLayout);

		var passwordLinksStack = new HorizontalStackLayout {
			Margin = new Thickness(0.0, -15.0, 0.0, 8.0),
			Spacing = 6.0
		};

		var otherPasswordStack = new HorizontalStackLayout { Spacing = 6.0 };
		otherPasswordStack.SetBinding(VisualElement.IsVisibleProperty, nameof(LoginViewModel.HayContrasenaGuardada));
		otherPasswordStack.Children.Add(CreateLinkLabel("Usar otra contraseña", nameof(LoginViewModel.UsarOtraContrasenaCommand)));
		otherPasswordStack.Children.Add(CreateSeparator());
		passwordLinksStack.Children.Add(otherPasswordStack);

		var savedPasswordLinkStack = new HorizontalStackLayout { Spacing = 6.0 };
		savedPasswordLinkStack.SetBinding(VisualElement.IsVisibleProperty, nameof(LoginViewModel.MostrarVolverAContrasenaGuardada));
		savedPasswordLinkStack.Children.Add(CreateLinkLabel("Usar mi contraseña guardada", nameof(LoginViewModel.UsarContrasenaGuardadaCommand)));
		savedPasswordLinkStack.Children.Add(CreateSeparator());
		passwordLinksStack.Children.Add(savedPasswordLinkStack);

		var forgotPasswordLabel = CreateLinkLabel(AppResources.OlvidasteTuContrasena, nameof(LoginViewModel.IrARecuperarPasswordViewCommand));
		forgotPasswordLabel.AutomationId = "OlvidasteTuContrasenaLabel";
		passwordLinksStack.Children.Add(forgotPasswordLabel);

		passwordStack.Children.Add(passwordLinksStack);
		passwordGrid.Children.Add(passwordStack);
		formStack.Children.Add(passwordGrid);

		// Role
		var rolGrid = new Grid {
			ColumnDefinitions = new ColumnDefinitionCollection(
				new ColumnDefinition(new GridLength(20.0)),
				new ColumnDefinition(GridLength.Star)),
			ColumnSpacing = 10.0,
			Margin = new Thickness(0.0, 12.0, 0.0, 0.0)
		};
		rolGrid.Children.Add(CreateFieldIcon("\uEF3D"));

		var rolStack = new VerticalStackLayout { Spacing = 0.0 };
		Grid.SetColumn(rolStack, 1);
		rolStack.Children.Add(new Label {
			Text = AppResources.Perfil,
			Style = (Style)FindStaticResource("RxLabelCampoFormulario")
		});

		var rolComboBox = new SfComboBox {
			Style = (Style)FindStaticResource("RxComboBoxStyle"),
			AutomationId = "LoginRolCombo",
			Placeholder = AppResources.SeleccionaTuRol
		};
		rolComboBox.SetBinding(SfComboBox.ItemsSourceProperty, nameof(LoginViewModel.ListaRoles));
		rolComboBox.SetBinding(SfComboBox.SelectedItemProperty, nameof(LoginViewModel.Rol));
		rolStack.Children.Add(rolComboBox);
		rolGrid.Children.Add(rolStack);
		formStack.Children.Add(rolGrid);

		// Remember access
		var recordarGrid = new Grid {
			ColumnDefinitions = new ColumnDefinitionCollection(
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Auto)),
			HorizontalOptions = LayoutOptions.End
		};

		var recordarLabel = new Label {
			Text = AppResources.Recordar_acceso,
			VerticalOptions = LayoutOptions.Center,
			FontAutoScalingEnabled = false
		};
		Grid.SetColumn(recordarLabel, 0);
		recordarGrid.Children.Add(recordarLabel);

		var recordarCheckBox = new CheckBox { VerticalOptions = LayoutOptions.Center };
		Grid.SetColumn(recordarCheckBox, 1);
		recordarCheckBox.SetBinding(CheckBox.IsCheckedProperty, nameof(LoginViewModel.RecordarCredenciales));
		recordarCheckBox.CheckedChanged += OnRecordarAccesoCheckedChanged;
		recordarGrid.Children.Add(recordarCheckBox);
		formStack.Children.Add(recordarGrid);

		// Actions
		var loginButton = new Button {
			Text = AppResources.IniciarSesión,
			AutomationId = "LoginButton",
			Style = (Style)FindStaticResource("Boton1NGX")
		};
		loginButton.SetBinding(Button.CommandProperty, nameof(LoginViewModel.LoginCommand));
		formStack.Children.Add(loginButton);

		var registroButton = new Button {
			Text = AppResources.NoTienesCuentaRegistrate,
			AutomationId = "LoginIrARegistroButton",
			Style = (Style)FindStaticResource("Boton2NGX")
		};
		registroButton.SetBinding(Button.CommandProperty, nameof(LoginViewModel.IrARegistroViewCommand));
		formStack.Children.Add(registroButton);

		var terminosLabel = new Label {
			Text = AppResources.Términos_y_Condiciones,
			AutomationId = "LoginTerminosLink",
			FontAttributes = FontAttributes.Bold,
			TextDecorations = TextDecorations.Underline,
			HorizontalTextAlignment = TextAlignment.Center,
			VerticalOptions = LayoutOptions.Center,
			FontAutoScalingEnabled = false
		};
		var terminosTap = new TapGestureRecognizer();
		terminosTap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(LoginViewModel.IrATerminosViewCommand));
		terminosLabel.GestureRecognizers.Add(terminosTap);
		formStack.Children.Add(terminosLabel);

		// Version
		var versionStack = new StackLayout {
			Orientation = StackOrientation.Horizontal,
			HorizontalOptions = LayoutOptions.Center,
			Margin = new Thickness(0.0, 30.0, 0.0, 0.0),
			Padding = new Thickness(0.0)
		};

		var versionSpan = new Span {
			TextColor = (Color)FindStaticResource("VerdeOscuroRX"),
			FontSize = 14.0,
			FontAttributes = FontAttributes.Bold,
			FontAutoScalingEnabled = false
		};
		versionSpan.SetBinding(Span.TextProperty, nameof(LoginViewModel.VersionName));

		var versionFormatted = new FormattedString();
		versionFormatted.Spans.Add(versionSpan);
		versionStack.Children.Add(new Label { FormattedText = versionFormatted });
		formStack.Children.Add(versionStack);

		contentGrid.Children.Add(formStack);
		scrollView.Content = contentGrid;
		rootGrid.Children.Add(scrollView);

		// Footer: customer support
		var footerGrid = new Grid {
			ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star)),
			Padding = new Thickness(0.0, 10.0, 0.0, 10.0),
			Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
		};
		Grid.SetRow(footerGrid, 1);

		var supportStack = new VerticalStackLayout {
			HorizontalOptions = LayoutOptions.Center,
			Spacing = 4.0,
			Margin = new Thickness(0.0, 6.0, 0.0, 0.0)
		};

		var whatsappButton = new ImageButton {
			Source = ImageSource.FromFile("iconwhatsapp.png"),
			HeightRequest = 32.0,
			WidthRequest = 32.0,
			BackgroundColor = Colors.Transparent,
			CommandParameter = "soporte"
		};
		whatsappButton.SetBinding(ImageButton.CommandProperty, nameof(LoginViewModel.OpenWhatsappCommand));
		supportStack.Children.Add(whatsappButton);

		var supportLabel = new Label {
			Text = AppResources.AtenciónAlCliente,
			FontAttributes = FontAttributes.Bold,
			FontSize = 12.0,
			FontAutoScalingEnabled = false,
			TextColor = (Color)FindStaticResource("VerdeOscuroRX"),
			HorizontalTextAlignment = TextAlignment.Center
		};
		var supportTap = new TapGestureRecognizer { CommandParameter = "soporte" };
		supportTap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(LoginViewModel.OpenWhatsappCommand));
		supportLabel.GestureRecognizers.Add(supportTap);
		supportStack.Children.Add(supportLabel);

		footerGrid.Children.Add(supportStack);
		rootGrid.Children.Add(footerGrid);

		// Message banner
		var mensajeLabel = new Label {
			HeightRequest = 50.0,
			BackgroundColor = Colors.Red,
			TextColor = Colors.White,
			FontAttributes = FontAttributes.Bold,
			HorizontalTextAlignment = TextAlignment.Center,
			VerticalTextAlignment = TextAlignment.Center
		};
		Grid.SetRow(mensajeLabel, 2);
		mensajeLabel.SetBinding(Label.TextProperty, nameof(LoginViewModel.Mensaje));
		mensajeLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(LoginViewModel.IsVisibleMensaje));
		var tiendaTap = new TapGestureRecognizer();
		tiendaTap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(LoginViewModel.IrATiendaCommand));
		mensajeLabel.GestureRecognizers.Add(tiendaTap);
		rootGrid.Children.Add(mensajeLabel);

		Content = rootGrid;
	}
}
