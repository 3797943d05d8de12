namespace JALRONO;

public partial class App : Application
{
	/// <summary>
	/// The backend's base address, ending with '/': the environment variable JALRONO_BASE_URL, else the Server
	/// stand-in on loopback. Services build their URLs from it when they are created.
	/// </summary>
	public static string BaseUrl { get; } = Environment.GetEnvironmentVariable("JALRONO_BASE_URL") ?? "http://localhost:5080/";

	public App()
	{
		InitializeComponent();
	}

	/// <summary>The first window opens on the login screen, as the code's own "back to login" paths do.</summary>
	protected override Window CreateWindow(IActivationState? activationState)
		=> new Window(new NavigationPage(new LoginView(new ViewModels.LoginViewModel())));
}
