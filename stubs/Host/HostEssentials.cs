// Host stand-in (the phone's part): the MAUI Essentials that throw on plain net10.0, set into their internal hooks by reflection.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using HarmonyLib;

namespace JALRONO.Host;

static class HostEssentials
{
	static bool patched;

	public static void Install(HostPlatform host, string appName)
	{
		var store = new JsonStore(host.PreferencesFile);
		var appInfo = new HostAppInfo(host, appName);
		Set(typeof(AppInfo), appInfo);
		Set(typeof(Preferences), new HostPreferences(store));
		Set(typeof(SecureStorage), new HostSecureStorage(store));
		Set(typeof(Connectivity), new HostConnectivity());
		Set(typeof(DeviceInfo), new HostDeviceInfo());
		Set(typeof(FileSystem), new HostFileSystem(host));
		var tracking = typeof(IVersionTracking).Assembly.GetType("Microsoft.Maui.ApplicationModel.VersionTrackingImplementation", true)!;
		Set(typeof(VersionTracking), Activator.CreateInstance(tracking, Preferences.Default, appInfo)!);
		typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
			.Invoke(null, [new Func<bool>(() => !host.Dispatcher.IsDispatchRequired), new Action<Action>(a => host.Dispatcher.Dispatch(a))]);
		var outside = new HostOutside(host);
		foreach (var holder in new[] { typeof(Launcher), typeof(Share), typeof(Clipboard), typeof(PhoneDialer), typeof(Sms), typeof(Geolocation), typeof(MediaPicker), typeof(FilePicker) })
			Set(holder, outside);
		DependencyService.RegisterSingleton<Microsoft.Maui.Controls.Internals.IFontNamedSizeService>(new HostFontSizes());
		// The phone's pictures folder (Environment.SpecialFolder.MyPictures, where statements are saved as images) is the
		// Host's output folder: .NET reads it from the XDG user-dirs file.
		string config = Path.Combine(host.Folder, "config");
		Directory.CreateDirectory(config);
		File.WriteAllText(Path.Combine(config, "user-dirs.dirs"), $"XDG_PICTURES_DIR=\"{host.CacheDirectory}\"\n");
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
		Patch(host);
	}

	/// <summary>The named font sizes (FontSize="Medium", Device.GetNamedSize) that a platform supplies.</summary>
	sealed class HostFontSizes : Microsoft.Maui.Controls.Internals.IFontNamedSizeService
	{
		public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
		{
			NamedSize.Micro => 10, NamedSize.Small or NamedSize.Caption => 12, NamedSize.Medium or NamedSize.Body or NamedSize.Subtitle => 16,
			NamedSize.Large => 20, NamedSize.Title => 24, _ => 14
		};
	}

	/// <summary>Puts <paramref name="implementation"/> into the static field of <paramref name="holder"/> that keeps its implementation.</summary>
	static void Set(Type holder, object implementation) =>
		holder.GetFields(BindingFlags.Static | BindingFlags.NonPublic)
			.First(f => f.FieldType.IsInterface && f.FieldType.IsInstanceOfType(implementation))
			.SetValue(null, implementation);

	/// <summary>
	/// What has no hook at all on plain net10.0 is patched with Harmony: every platform permission answers Granted (the
	/// app news up the permission class and calls it), picked files open from their path, and the file picker's
	/// predefined file types exist.
	/// </summary>
	static void Patch(HostPlatform host)
	{
		Patches.Host = host;
		if (patched)
			return;
		try
		{
			var harmony = new Harmony("JALRONO.Host");
			void Prefix(Type type, string method, string patch) =>
				harmony.Patch(AccessTools.Method(type, method), new HarmonyMethod(typeof(Patches), patch));
			var permission = typeof(Permissions.BasePlatformPermission);
			Prefix(permission, nameof(Permissions.BasePermission.CheckStatusAsync), nameof(Patches.Granted));
			Prefix(permission, nameof(Permissions.BasePermission.RequestAsync), nameof(Patches.Granted));
			Prefix(permission, nameof(Permissions.BasePermission.EnsureDeclared), nameof(Patches.Skip));
			Prefix(permission, nameof(Permissions.BasePermission.ShouldShowRationale), nameof(Patches.No));
			Prefix(typeof(FileBase), "PlatformOpenReadAsync", nameof(Patches.OpenRead));
			foreach (var kind in Patches.FileTypes.Keys)
				Prefix(typeof(FilePickerFileType), $"Platform{kind}FileType", nameof(Patches.FileType));
			patched = true;
		}
		catch (Exception ex)
		{
			host.Say("[Host] Permissions, FileResult.OpenReadAsync and FilePickerFileType could not be patched: " + ex.Message);
		}
	}

	static class Patches
	{
		public static HostPlatform? Host;

		public static readonly Dictionary<string, string[]> FileTypes = new()
		{
			["Image"] = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp"],
			["Png"] = [".png"],
			["Jpeg"] = [".jpg", ".jpeg"],
			["Video"] = [".mp4", ".mov", ".avi", ".mkv"],
			["Pdf"] = [".pdf"],
		};

		public static bool Granted(object __instance, ref Task<PermissionStatus> __result)
		{
			Host?.Say($"[Permissions] {__instance.GetType().Name}: granted");
			__result = Task.FromResult(PermissionStatus.Granted);
			return false;
		}

		public static bool Skip() => false;

		public static bool No(ref bool __result)
		{
			__result = false;
			return false;
		}

		public static bool OpenRead(FileBase __instance, ref Task<Stream> __result)
		{
			__result = Task.FromResult<Stream>(File.OpenRead(__instance.FullPath));
			return false;
		}

		public static bool FileType(MethodBase __originalMethod, ref FilePickerFileType __result)
		{
			var kind = __originalMethod.Name["Platform".Length..^"FileType".Length];
			// Extensions are listed under DevicePlatform.Unknown, whereas MAUI's predefined file
			// types hold MIME types or uniform type identifiers for each platform.
			__result = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>> { [DevicePlatform.Unknown] = FileTypes[kind] });
			return false;
		}
	}

	/// <summary>Preferences and secure storage kept in one JSON file, written at each change.</summary>
	sealed class JsonStore
	{
		readonly string path;
		readonly JsonObject root;

		public JsonStore(string path)
		{
			this.path = path;
			root = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new() : new();
		}

		public JsonObject Section(string name)
		{
			lock (this)
			{
				if (root[name] is not JsonObject section)
					root[name] = section = new JsonObject();
				return section;
			}
		}

		public void Save()
		{
			lock (this)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
				File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
			}
		}

		public void Change(JsonObject section, Action<JsonObject> change)
		{
			lock (this)
				change(section);
			Save();
		}
	}

	sealed class HostPreferences(JsonStore store) : IPreferences
	{
		JsonObject Shared(string? sharedName) => store.Section("preferences:" + (sharedName ?? ""));

		public bool ContainsKey(string key, string? sharedName = null)
		{
			lock (store)
				return Shared(sharedName).ContainsKey(key);
		}

		public void Remove(string key, string? sharedName = null) => store.Change(Shared(sharedName), s => s.Remove(key));

		public void Clear(string? sharedName = null) => store.Change(Shared(sharedName), s => s.Clear());

		/// <summary>
		/// Any type that System.Text.Json can serialize is stored here, whereas MAUI's Preferences
		/// throws NotSupportedException for types other than its supported primitives, strings and
		/// DateTime.
		/// </summary>
		public void Set<T>(string key, T value, string? sharedName = null) =>
			store.Change(Shared(sharedName), s =>
			{
				if (value is null)
					s.Remove(key);
				else
					s[key] = JsonSerializer.SerializeToNode(value);
			});

		public T Get<T>(string key, T defaultValue, string? sharedName = null)
		{
			lock (store)
			{
				if (Shared(sharedName)[key] is not JsonNode node)
					return defaultValue;
				try { return node.Deserialize<T>() ?? defaultValue; }
				catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) { return defaultValue; }
			}
		}
	}

	/// <summary>
	/// Values sit unencrypted in the same JSON file as the preferences, under a "secure" section,
	/// whereas MAUI's SecureStorage keeps them encrypted in the platform's keychain or keystore.
	/// </summary>
	sealed class HostSecureStorage(JsonStore store) : ISecureStorage
	{
		JsonObject Secure => store.Section("secure");

		public Task<string?> GetAsync(string key)
		{
			lock (store)
				return Task.FromResult(Secure[key]?.GetValue<string>());
		}

		public Task SetAsync(string key, string value)
		{
			store.Change(Secure, s => s[key] = value);
			return Task.CompletedTask;
		}

		public bool Remove(string key)
		{
			bool removed = false;
			store.Change(Secure, s => removed = s.Remove(key));
			return removed;
		}

		public void RemoveAll() => store.Change(Secure, s => s.Clear());
	}

	/// <summary>Network access from JALRONO_HOST_INTERNET: "none" (no internet) or a NetworkAccess name; default Internet.</summary>
	sealed class HostConnectivity : IConnectivity
	{
		public NetworkAccess NetworkAccess
		{
			get
			{
				var setting = Environment.GetEnvironmentVariable("JALRONO_HOST_INTERNET");
				return Enum.TryParse(setting, true, out NetworkAccess access) ? access : NetworkAccess.Internet;
			}
		}

		public IEnumerable<ConnectionProfile> ConnectionProfiles =>
			NetworkAccess == NetworkAccess.None ? [] : [ConnectionProfile.Ethernet];

		/// <summary>
		/// ConnectivityChanged is never raised in this stub, even when the environment setting
		/// changes; MAUI raises it when network access or connection profiles change.
		/// </summary>
		public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
	}

	/// <summary>
	/// Every value is fixed or taken from the host machine, unlike MAUI, which reports the real
	/// device's model, manufacturer, platform, idiom and whether it is physical or virtual.
	/// </summary>
	sealed class HostDeviceInfo : IDeviceInfo
	{
		public string Model => "Host";
		public string Manufacturer => "Host";
		public string Name => Environment.MachineName;
		public string VersionString => Environment.OSVersion.Version.ToString();
		public Version Version => Environment.OSVersion.Version;
		public DevicePlatform Platform => DevicePlatform.Unknown;
		public DeviceIdiom Idiom => DeviceIdiom.Phone;
		public DeviceType DeviceType => DeviceType.Virtual;
	}

	/// <summary>Version and build from JALRONO_HOST_APP_VERSION / JALRONO_HOST_APP_BUILD, by default those of
	/// src/JALRONO.csproj (ApplicationDisplayVersion 1.0, ApplicationVersion 1).</summary>
	sealed class HostAppInfo(HostPlatform host, string name) : IAppInfo
	{
		public string PackageName => name;
		public string Name => name;
		public string VersionString => Environment.GetEnvironmentVariable("JALRONO_HOST_APP_VERSION") ?? "1.0";
		public Version Version => Version.TryParse(VersionString, out var v) ? v : new Version(1, 0);
		public string BuildString => Environment.GetEnvironmentVariable("JALRONO_HOST_APP_BUILD") ?? "1";
		/// <summary>
		/// The theme is always Light here, whereas MAUI reports the system's current theme.
		/// </summary>
		public AppTheme RequestedTheme => AppTheme.Light;
		public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
		public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
		public void ShowSettingsUI() => host.Say("[AppInfo] open the app's settings");
	}

	/// <summary>The app's folders under the Host's folder; package files from the assets folder.</summary>
	sealed class HostFileSystem(HostPlatform host) : IFileSystem
	{
		public string CacheDirectory => host.CacheDirectory;
		public string AppDataDirectory => host.AppDataDirectory;
		public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(host.AssetsDirectory, filename)));
		public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(host.AssetsDirectory, filename)));
	}

	/// <summary>What leaves the app for other apps or the device: printed at the console; picked files are typed there;
	/// the location comes from JALRONO_HOST_LOCATION ("latitude,longitude"; unset: no location).</summary>
	sealed class HostOutside(HostPlatform host) : ILauncher, IShare, IClipboard, IPhoneDialer, ISms, IGeolocation, IMediaPicker, IFilePicker
	{
		string? clipboard;

		Task<bool> Said(string text)
		{
			host.Say(text);
			return Task.FromResult(true);
		}

		/// <summary>
		/// Any URI answers true and opening only prints a line, while MAUI's Launcher asks the
		/// system whether an app can handle the URI and then opens it.
		/// </summary>
		public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);
		public Task<bool> OpenAsync(Uri uri) => Said($"[Launcher] open {uri}");
		public Task<bool> OpenAsync(OpenFileRequest request) => Said($"[Launcher] open file {request.File?.FullPath}");
		public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);

		public Task RequestAsync(ShareTextRequest request) => Said($"[Share] {request.Title}: {request.Subject} {request.Text} {request.Uri}".TrimEnd());
		public Task RequestAsync(ShareFileRequest request) => Said($"[Share] {request.Title}: file {request.File?.FullPath}");
		public Task RequestAsync(ShareMultipleFilesRequest request) => Said($"[Share] {request.Title}: files {string.Join(", ", request.Files?.Select(f => f.FullPath) ?? [])}");

		public bool HasText => !string.IsNullOrEmpty(clipboard);
		public event EventHandler<EventArgs>? ClipboardContentChanged;
		public Task SetTextAsync(string? text)
		{
			clipboard = text;
			ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
			return Said($"[Clipboard] {text}");
		}
		public Task<string?> GetTextAsync() => Task.FromResult(clipboard);

		public bool IsSupported => true;
		public void Open(string number) => host.Say($"[PhoneDialer] call {number}");

		public bool IsComposeSupported => true;
		public Task ComposeAsync(SmsMessage? message) => Said($"[Sms] to {string.Join(", ", message?.Recipients ?? [])}: {message?.Body}");

		static Location? Location()
		{
			var parts = Environment.GetEnvironmentVariable("JALRONO_HOST_LOCATION")?.Split(',');
			return parts?.Length == 2
				&& double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude)
				&& double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude)
				? new Location(latitude, longitude) { Timestamp = DateTimeOffset.Now }
				: null;
		}

		public bool IsListeningForeground => false;
		public bool IsEnabled => Location() != null;
		public event EventHandler<GeolocationLocationChangedEventArgs>? LocationChanged { add { } remove { } }
		public event EventHandler<GeolocationListeningFailedEventArgs>? ListeningFailed { add { } remove { } }
		public Task<Location?> GetLastKnownLocationAsync() => Task.FromResult(Location());
		public Task<Location?> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) => Task.FromResult(Location());
		/// <summary>
		/// Foreground listening is refused and LocationChanged and ListeningFailed are never
		/// raised, unlike MAUI, which tracks and reports location changes.
		/// </summary>
		public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request) => Task.FromResult(false);
		public void StopListeningForeground() { }

		public bool IsCaptureSupported => true;
		public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => host.AskFile("MediaPicker: pick a photo");
		public async Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) => await host.AskFile("MediaPicker: pick photos") is { } f ? [f] : [];
		public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null) => host.AskFile("MediaPicker: take a photo");
		public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) => host.AskFile("MediaPicker: pick a video");
		public async Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? options = null) => await host.AskFile("MediaPicker: pick videos") is { } f ? [f] : [];
		public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) => host.AskFile("MediaPicker: record a video");

		public Task<FileResult?> PickAsync(PickOptions? options = null) =>
			host.AskFile($"FilePicker: {options?.PickerTitle ?? "pick a file"} {string.Join(" ", options?.FileTypes?.Value ?? [])}".TrimEnd());
		public async Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) => await PickAsync(options) is { } f ? [f] : null;
	}
}
