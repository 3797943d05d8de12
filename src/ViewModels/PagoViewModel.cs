using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices.Sensors;
using JALRONO.Helpers;
using JALRONO.Helpers.Enums;
using JALRONO.Interfaces;
using JALRONO.Models;
using JALRONO.Models.Responses;
using JALRONO.Resources.Languages;
using JALRONO.Services;
using System.Runtime.CompilerServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

#if IOS
using Photos;
using UIKit;
#endif
namespace JALRONO.ViewModels;

[QueryProperty(nameof(Cliente), "miCliente")]
[QueryProperty(nameof(Prestamo), "miPrestamo")]
public partial class PagoViewModel : BaseViewModel
{
	#region Variables Globales

	[ObservableProperty]
	ClienteModel cliente;

	[ObservableProperty]
	PrestamoModel prestamo;

	[ObservableProperty]
	DateTime fechaPago;

	[ObservableProperty]
	string metodoPago = "Efectivo";

	[ObservableProperty]
	string valorPago;

	[ObservableProperty]
	string nota;

	[ObservableProperty]
	bool isVisibleMensajePagoMora;

	[ObservableProperty]
	bool fechaPagoIsEnable = true;

	[ObservableProperty]
	bool isCheckedPagoNormal = true;

	#endregion Variables Globales

	#region Variables globales

	PagoService _pagoService;
	PrestamoService _prestamoService;
	FechasPagoService _fechasPagoService;
	ConfigInicialService _configInicialService;
	ClienteService _clienteService;

	#endregion Variables globales

	public PagoViewModel(PagoService pagoService, PrestamoService prestamoService, FechasPagoService fechasPagoService, ConfigInicialService configInicialService, ClienteService clienteService)
	{
		FechaPago = DateTime.Today;
		Title = "Detalle del crédito";
		_pagoService = pagoService;
		_prestamoService = prestamoService;
		_fechasPagoService = fechasPagoService;
		_configInicialService = configInicialService;
		_clienteService = clienteService;
	}

	#region  ComandoInicial
	[ObservableProperty]
	bool isCheckedPagoMora;

	[ObservableProperty]
	decimal valorPagado;

	[ObservableProperty]
	string interes;

	[ObservableProperty]
	string ultimoAbonoFechaValor = "0";

	[ObservableProperty]
	decimal valorSaldo;

	[ObservableProperty]
	decimal cuotasPagadas;

	[ObservableProperty]
	string cuotasPagadasDe;

	[ObservableProperty]
	string cuotaPromedio;

	[ObservableProperty]
	bool isEnabledNota = true;

	string valorPagoParaSMS;

	DateTime fechaVencimiento;

	/// <summary>
	/// Cantidad de cuotas adeudadas
	/// </summary>
	[ObservableProperty]
	decimal cuotasAtrasadas;

	/// <summary>
	/// Valor de las cuotas adeudadas
	/// </summary>
	[ObservableProperty]
	string valorCuotasEnAtraso;

	[ObservableProperty]
	string moraCuotasAtrasadas;

	[ObservableProperty]
	bool isVisibleCuotasAtrasadas;

	[ObservableProperty]
	bool isVisibleValorMora;

	[ObservableProperty]
	bool isVisibleGridCheckbox;

	public static decimal _saldoTotalActual;

	bool enviarMensajeCredito = false;

	string ultimoAbono = "0";

	string fechaUltimoAbono = string.Empty;

	string ultimoAbonoInteresMora = string.Empty;

	string fechaUltimoAbonoInteresMora = string.Empty;

	string ultimoAbonoInteresMoraPng = "0";

	[RelayCommand]
	async Task ComandoInicial()
	{
		if (MostrarPublicidad)
			ActualizarPublicidad();
		try
		{
			DialogService.ShowLoading("Calculando valores, un momento por favor..");

			_saldoTotalActual = Cliente.Saldo;

			if (Preferences.Get("PreRolLogueado", "") == "Cobrador")
				FechaPagoIsEnable = false;

			await CalcularValores();
		}
		catch (Exception ex)
		{
			await ManejoErrores.MostrarMensajeErrorAsync(ex);
		}
		finally
		{
			DialogService.HideLoading();

			ActualizarPublicidad();
		}
	}
	#endregion

	#region Comandos

	/// <summary>
	/// Crear las fechas de pago
	/// </summary>
	[RelayCommand]
	async Task CrearFechasDePago()
	{
		try
		{
			var fechaPago = Prestamo.FechaPrestamo;
			List<DateTime> listaFechas = [];

			switch (Prestamo.TipoCobro)
			{
				case "Cobro diario":
					string codUser = string.Empty;
					int idCobrador = 0;

					if (Preferences.Get("PreRolLogueado", "") == "Jefe")
					{
						codUser = Preferences.Get("PreCodUsuarioLogueado", "");
					}
					else
					{
						codUser = Preferences.Get("PreCodigoJefe", "");
						idCobrador = Preferences.Get("PreIdCobradorLogueado", 0);
					}

					ConfigInicialModel miConfig = new();

					var config = new ConfigInicialModel
					{
						CodigoUsuarioCreador = codUser,
						IdCobrador = idCobrador,
					};

					var respuesta = await _configInicialService.ObtenerMiConfigInicial(config);

					var result = respuesta.Data;

					if (result != null && result.CodigoUsuarioCreador == codUser && result.IdCobrador == idCobrador)
						miConfig = result;

					if (miConfig.OmitirDomingos == "Y")
					{
						for (int i = 0; i < Prestamo.CantidadCuotasPrestamo; i++)
						{
							fechaPago = ObtenerDiasDePagoSinDomingo(1, fechaPago);
							listaFechas.Add(fechaPago);
						}
						break;
					}

					for (int i = 0; i < Prestamo.CantidadCuotasPrestamo; i++)
					{
						fechaPago = fechaPago.AddDays(1);
						listaFechas.Add(fechaPago);
					}
					break;

				case "Cobro semanal":
					for (int i = 0; i < Prestamo.CantidadCuotasPrestamo; i++)
					{
						fechaPago = fechaPago.AddDays(7);
						listaFechas.Add(fechaPago);
					}
					break;

				case "Cobro quincenal":
					for (int i = 0; i < Prestamo.CantidadCuotasPrestamo; i++)
					{
						fechaPago = fechaPago.AddDays(15);
						listaFechas.Add(fechaPago);
					}
					break;

				case "Cobro mensual":
					for (int i = 0; i < Prestamo.CantidadCuotasPrestamo; i++)
					{
						fechaPago = fechaPago.AddDays(30);
						listaFechas.Add(fechaPago);
					}
					break;
			}

			string fechas = string.Empty;

			foreach (var item in listaFechas)
				fechas += "," + string.Format("{0:yyyy-MM-dd}", item);

			string fechasEditadas = fechas.Remove(0, 1);

			var model = new FechasPagoModel
			{
				IdPrestamo = Prestamo.IdPrestamo,
				Fechas = fechasEditadas,
			};

			fechaVencimiento = listaFechas.Last();

			await _fechasPagoService.CrearFechasPago(model);

			await ActualizarFechaVencimientoPrestamo();
		}
		catch (Exception ex)
		{
			await ManejoErrores.MostrarMensajeErrorAsync(ex);
		}
	}

	/// <summary>
	/// Realiza el registro de pago
	/// </summary>
	[RelayCommand]
	async Task CrearPago()
	{
		if (Preferences.Get("PreRolLogueado", "") == "Supervisor")
		{
			await RxAlertHelper.ShowAlertAsync("¡Acceso Restringido!", "No tienes permiso para usar esta funcionalidad", RxAlertType.Success);
			return;
		}

		try
		{
			if (Preferences.Get("PreFechaUltimoCierreDeCaja", DateTime.MinValue).Date != DateTime.Now.Date)
			{
				if (string.IsNullOrEmpty(ValorPago))
				{
					await RxAlertHelper.ShowAlertAsync(AppResources.Alerta ?? "", "Debe ingresar el valor del pago", RxAlertType.Success);
					return;
				}

				if (IsCheckedPagoNormal && (ValorSaldo < Convert.ToDecimal(ValorPago.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture)))
				{
					await RxAlertHelper.ShowAlertAsync("Alerta!", "El valor del pago no puede ser mayor al saldo total del crédito", RxAlertType.Success);
					return;
				}

				DialogService.ShowLoading("Un momento por favor..");

				var ubicacionUsuario = await ObtenerUbicacion();

				string tipoPago = string.Empty;

				if (IsCheckedPagoNormal)
					tipoPago = "Pago a cuota";
				else
					tipoPago = "InteresMora";

				PagoModel pago = new()
				{
					IdPrestamo = Prestamo.IdPrestamo,
					FechaPago = FechaPago.Date,
					TipoPago = tipoPago,
					ValorPago = Convert.ToDecimal(ValorPago.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture),
					NotaPago = Nota,
					MetodoPago = MetodoPago,
					CodigoUsuarioCreador = Preferences.Get("PreRolLogueado", "") == "Jefe" ? Preferences.Get("PreCodUsuarioLogueado", "") : Preferences.Get("PreCodigoJefe", ""),
					IdCobrador = Preferences.Get("PreRolLogueado", "") == "Jefe" ? 0 : Preferences.Get("PreIdCobradorLogueado", -1),
					FechaCreacion = DateTime.Now,
					Latitud = ubicacionUsuario != null ? ubicacionUsuario.Latitude : 0,
					Longitud = ubicacionUsuario != null ? ubicacionUsuario.Longitude : 0,
				};

				valorPagoParaSMS = pago.ValorPago.ToString();

				var result = await _pagoService.CrearActualizarPago(pago);
				if (!result.Success)
				{
					await ShowMessageHelper.ShowMessage(result.Message);
					return;
				}

				if (IsCheckedPagoNormal)
					enviarMensajeCredito = true;

				ValorPago = string.Empty;
				Nota = string.Empty;

				await ShowMessageHelper.ShowMessage(result.Message);
				ultimoAbono = "0";
				ultimoAbonoInteresMora = string.Empty;
				ultimoAbonoInteresMoraPng = "0";
				await CalcularValores();

				if (IsCheckedPagoNormal)
				{
					var saldoActualizado = _saldoTotalActual - pago.ValorPago;
					await ActualizarSaldoEnCliente(saldoActualizado);

					WeakReferenceMessenger.Default
					.Send(new SendClienteMessage(Cliente));

					WeakReferenceMessenger.Default
					.Send(new SendPagoRealizadoMessage(Cliente));
				}

				return;
			}

			if (Preferences.Get("PreRolLogueado", "") == "Jefe")
			{
				await RxAlertHelper.ShowAlertAsync("¡Alerta!", "Ya se realizó el cierre de caja del día de hoy, por tal motivo no se permite registrar nuevos pagos. En caso de que lo requieras hacer, debes eliminar el último cierre de caja, ingresando por el módulo de 'Administración de caja', luego debes cerrar sesión y volver a ingresar ", RxAlertType.Success);
				return;
			}

			await RxAlertHelper.ShowAlertAsync("¡Alerta!", "Ya se realizó el cierre de caja del día de hoy, por tal motivo no se permite registrar nuevos pagos. En caso de que lo requieras hacer, debes informar a tu jefe para que elimine tu último cierre de caja, ingresando por el módulo de 'Administración de caja', luego debes cerrar sesión y volver a ingresar", RxAlertType.Success);
		}
		catch (Exception ex)
		{
			await ManejoErrores.MostrarMensajeErrorAsync(ex);
		}
		finally
		{
			DialogService.HideLoading();
		}
	}

	/// <summary>
	/// Ir a ListaRutasView
	/// </summary>
	[RelayCommand]
	async Task IrAListaRutasView()
	{
		await Shell.Current.GoToAsync("..");
	}

	[RelayCommand]
	public void SeleccionarTipoPago()
    {
        if (IsCheckedPagoNormal)
        {
            ValorPago = CuotaPromedio;
            Nota = string.Empty;
            IsEnabledNota = true;
            IsVisibleMensajePagoMora = false;
        }
        else
        {
            ValorPago = decimal.Parse(MoraCuotasAtrasadas, System.Globalization.NumberStyles.Currency).ToString();
            Nota = "Pago de interés de mora";
            IsEnabledNota = false;
            IsVisibleMensajePagoMora = true;
        }
    }

	[RelayCommand]
	async Task EnviarEstadoCuentaWhatsappTexto()
	{
		try
		{
			string direccionEmpresa = Preferences.Get("PreDireccionEmpresa", "").Replace("#", "No.");

			string mensajeWhatsapp;

			if (Preferences.Get("PreMostrarEmpresaEnEstadoCuenta", "") == "Y")
			{
				if (IsVisibleCuotasAtrasadas)
				{
					mensajeWhatsapp =
				$"{Preferences.Get("PreNombreEmpresa", "")}\n" +
				$"{direccionEmpresa}\n" +
				$"Tel:{Preferences.Get("PreTelefonoEmpresa", "")}\n\n" +
				$"*****\n" +
				$"📑 {AppResources.ESTADO_DE_CUENTA}\n" +
				$"*****\n\n" +
				$"👤 {AppResources.Sr_a_} {Cliente.NombreCompletoCliente}, {AppResources.el_estado_de_cuenta_de_su_crédito_No_}{Prestamo.IdPrestamo} {AppResources.es_el_siguiente_}\n\n" +
				$"🗓️ {AppResources.Fecha_Inicial} {Prestamo.FechaPrestamo.ToString("dd-MM-yyyy")}\n\n" +
				$"💰 {AppResources.Valor_del_crédito} {Prestamo.ValorPrestamo.ToString("C2")}\n\n" +
				$"✅ {AppResources.Último_pago_realizado_el} {fechaUltimoAbono} {AppResources.por_valor_de} {Convert.ToDecimal(ultimoAbono).ToString("C2")}\n\n" +
				$"📊 {AppResources.Cuotas_pagadas} {CuotasPagadasDe}\n\n" +
				$"⚠️ {AppResources.Cuotas_atrasadas} {CuotasAtrasadas} = {ValorCuotasEnAtraso}\n\n" +
				$"💵 {AppResources.Su_nuevo_saldo_es} {ValorSaldo.ToString("C2")}{ultimoAbonoInteresMora}\n\n" +
				$"🗓️ {AppResources.Fecha_de_vencimiento} {Prestamo.FechaVencimiento.ToString("dd-MM-yyyy")}";

				}
				else
				{

					mensajeWhatsapp =
				$"{Preferences.Get("PreNombreEmpresa", "")}\n" +
				$"{direccionEmpresa}\n" +
				$"Tel:{Preferences.Get("PreTelefonoEmpresa", "")}\n\n" +
				$"*****\n" +
				$"📑 {AppResources.ESTADO_DE_CUENTA}\n" +
				$"*****\n\n" +
				$"👤 {AppResources.Sr_a_} {Cliente.NombreCompletoCliente}, {AppResources.el_estado_de_cuenta_de_su_crédito_No_}{Prestamo.IdPrestamo} {AppResources.es_el_siguiente_}\n\n" +
				$"🗓️ {AppResources.Fecha_Inicial} {Prestamo.FechaPrestamo.ToString("dd-MM-yyyy")}\n\n" +
				$"💰 {AppResources.Valor_del_crédito} {Prestamo.ValorPrestamo.ToString("C2")}\n\n" +
				$"✅ {AppResources.Último_pago_realizado_el} {fechaUltimoAbono} {AppResources.por_valor_de} {Convert.ToDecimal(ultimoAbono).ToString("C2")}\n\n" +
				$"📊 {AppResources.Cuotas_pagadas} {CuotasPagadasDe}\n\n" +
				$"⚠️ {AppResources.Cuotas_atrasadas} {CuotasAtrasadas}\n\n" +
				$"💵 {AppResources.Su_nuevo_saldo_es} {ValorSaldo.ToString("C2")}{ultimoAbonoInteresMora}\n\n" +
				$"🗓️ {AppResources.Fecha_de_vencimiento} {Prestamo.FechaVencimiento.ToString("dd-MM-yyyy")}";
				}
			}
			else
			{
				if (IsVisibleCuotasAtrasadas)
				{
					mensajeWhatsapp =
				  $"*****\n" +
				  $"📑 {AppResources.ESTADO_DE_CUENTA}\n" +
				  $"*****\n\n" +
				  $"👤 {AppResources.Sr_a_} {Cliente.NombreCompletoCliente}, {AppResources.el_estado_de_cuenta_de_su_crédito_No_}{Prestamo.IdPrestamo} {AppResources.es_el_siguiente_}\n\n" +
				  $"🗓️ {AppResources.Fecha_Inicial} {Prestamo.FechaPrestamo.ToString("dd-MM-yyyy")}\n\n" +
				  $"💰 {AppResources.Valor_del_crédito} {Prestamo.ValorPrestamo.ToString("C2")}\n\n" +
				  $"✅ {AppResources.Último_pago_realizado_el} {fechaUltimoAbono} {AppResources.por_valor_de} {Convert.ToDecimal(ultimoAbono).ToString("C2")}\n\n" +
				  $"📊 {AppResources.Cuotas_pagadas} {CuotasPagadasDe}\n\n" +
				  $"⚠️ {AppResources.Cuotas_atrasadas} {CuotasAtrasadas} = {ValorCuotasEnAtraso}\n\n" +
				  $"💵 {AppResources.Su_nuevo_saldo_es} {ValorSaldo.ToString("C2")}{ultimoAbonoInteresMora}\n\n" +
				  $"🗓️ {AppResources.Fecha_de_vencimiento} {Prestamo.FechaVencimiento.ToString("dd-MM-yyyy")}";

				}
				else
				{
					mensajeWhatsapp =
				  	$"*****\n" +
				  	$"📑 {AppResources.ESTADO_DE_CUENTA}\n" +
				  	$"*****\n\n" +
				  	$"👤 {AppResources.Sr_a_} {Cliente.NombreCompletoCliente}, {AppResources.el_estado_de_cuenta_de_su_crédito_No_}{Prestamo.IdPrestamo} {AppResources.es_el_siguiente_}\n\n" +
				  	$"🗓️ {AppResources.Fecha_Inicial} {Prestamo.FechaPrestamo.ToString("dd-MM-yyyy")}\n\n" +
				  	$"💰 {AppResources.Valor_del_crédito} {Prestamo.ValorPrestamo.ToString("C2")}\n\n" +
				  	$"✅ {AppResources.Último_pago_realizado_el} {fechaUltimoAbono} {AppResources.por_valor_de} {Convert.ToDecimal(ultimoAbono).ToString("C2")}\n\n" +
				  	$"📊 {AppResources.Cuotas_pagadas} {CuotasPagadasDe}\n\n" +
				  	$"⚠️ {AppResources.Cuotas_atrasadas} {CuotasAtrasadas}\n\n" +
				  	$"💵 {AppResources.Su_nuevo_saldo_es} {ValorSaldo.ToString("C2")}{ultimoAbonoInteresMora}\n\n" +
				  	$"🗓️ {AppResources.Fecha_de_vencimiento} {Prestamo.FechaVencimiento.ToString("dd-MM-yyyy")}";
				}
			}

			await Launcher.OpenAsync(new Uri(
			@"https://api.whatsapp.com/send?phone=" +
			Cliente.NumeroContactoCliente + @"&text=" +
			Uri.EscapeDataString(mensajeWhatsapp)));
		}
		catch (Exception ex)
		{
            await ManejoErrores.MostrarMensajeErrorAsync(ex);
		}
	}

	[RelayCommand]
	public async Task EnviarEstadoCuentaWhatsappPng()
	{
		try
		{
			string direccionEmpresa = Preferences.Get("PreDireccionEmpresa", "").Replace("#", "No.");
			bool mostrarEmpresa = Preferences.Get("PreMostrarEmpresaEnEstadoCuenta", "") == "Y";
			var datos = new EstadoCuentaModel
			{
				NombreEmpresa = mostrarEmpresa ? Preferences.Get("PreNombreEmpresa", "") : string.Empty,
				DireccionEmpresa = mostrarEmpresa ? direccionEmpresa : string.Empty,
				TelefonoEmpresa = mostrarEmpresa ? Preferences.Get("PreTelefonoEmpresa", "") : string.Empty,
				Cliente = Cliente.NombreCompletoCliente,
				NumeroPrestamo = Prestamo.IdPrestamo.ToString(),
				FechaPrestamo = Prestamo.FechaPrestamo,
				ValorPrestamo = Prestamo.ValorPrestamo,
				CantidadCuotasPrestamo = Prestamo.CantidadCuotasPrestamo,
				FechaUltimoPago = fechaUltimoAbono,
				ValorUltimoPago = Convert.ToDecimal(ultimoAbono),
				FechaUltimoPagoMora = !string.IsNullOrEmpty(fechaUltimoAbonoInteresMora) ? Convert.ToDateTime(fechaUltimoAbonoInteresMora) : null,
				ValorUltimoPagoMora = !string.IsNullOrEmpty(ultimoAbonoInteresMoraPng) ? Convert.ToDecimal(ultimoAbonoInteresMoraPng) : null,
				CuotasPagadas = CuotasPagadas,
				CuotasAtrasadas = CuotasAtrasadas,
				ValorCuotasAtrasadas = ValorCuotasEnAtraso,
				Saldo = ValorSaldo,
				FechaVencimiento = Prestamo.FechaVencimiento
			};

			byte[] marcaAgua = await ObtenerMarcaAguaEstadoCuentaAsync();
			string colorEncabezado = Preferences.Get("PreColorEncabezadoEstadoCuenta", "#0A8754");

			byte[] pngBytes = GeneradorImagenEstadoCuentaPersonalizado.GenerarEstadoCuentaPng(datos, marcaAgua, colorEncabezado);
			string numeroCliente = Cliente.NumeroContactoCliente?.Trim() ?? "";

			// Si hay saltos de línea, espacios, etc, los eliminamos.
			numeroCliente = string.Concat(numeroCliente.Where(char.IsDigit));

			// Validación para evitar paquete bloqueado en WhatsApp
			if (string.IsNullOrEmpty(numeroCliente))
			{
				await RxAlertHelper.ShowAlertAsync(
					"Error",
					"El número de WhatsApp del cliente no está registrado o no tiene el formato correcto.\n" +
					"Debe incluir el indicativo del país, solo con dígitos (ejemplo: 573001234567).",
					RxAlertType.Success
				);

				return;
			}

			string mensaje = AppResources.MensajeHolaEstadoCuenta + ".";

			// Nombre genérico para que se sobreescriba
			string fileName = "estado_cuenta_rx.png";

			// 1. Crear la ruta manualmente: Fotos -> RX
			string carpetaFotos = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
				"RX"
			);

			// 2. Crear la carpeta si no existe
			if (!System.IO.Directory.Exists(carpetaFotos)) 
				System.IO.Directory.CreateDirectory(carpetaFotos);

			string rutaArchivo = Path.Combine(carpetaFotos, fileName);

			// 3. Borrar anterior si existe
			if (File.Exists(rutaArchivo))
				File.Delete(rutaArchivo);

			// 4. Guardar
			await File.WriteAllBytesAsync(rutaArchivo, pngBytes);

			// 5. Compartir y abrir WhatsApp
			await Launcher.OpenAsync(new OpenFileRequest
			{
				File = new Microsoft.Maui.Storage.ReadOnlyFile(rutaArchivo)
			});

			await Launcher.OpenAsync(new Uri("https://wa.me/" + numeroCliente + "?text=" + Uri.EscapeDataString(mensaje)));
		}
		catch (Exception ex)
		{
			await ManejoErrores.MostrarMensajeErrorAsync(ex);
		}
	}

	#region Generadores de imágenes
	async Task GuardarImagenEnFotosIosAsync(byte[] pngBytes, string fileName)
	{
#if IOS
		try
		{
			var permisoFotos = Microsoft.Maui.ApplicationModel.PermissionStatus.Unknown;

			if (OperatingSystem.IsIOSVersionAtLeast(14))
			{
				permisoFotos = await Permissions.RequestAsync<Permissions.Photos>();
			}
			else
			{
				permisoFotos = await Permissions.RequestAsync<Permissions.Photos>();
			}

			if (permisoFotos != Microsoft.Maui.ApplicationModel.PermissionStatus.Granted)
			{
				await RxAlertHelper.ShowAlertAsync("Permisos", "Debes habilitar permisos de galería para poder compartir el estado de cuenta desde la app.", RxAlertType.Success);
				return;
			}

			await EliminarImagenesPreviasIosAsync(fileName);

			var uiImage = new UIImage(Foundation.NSData.FromArray(pngBytes));

			PHPhotoLibrary.SharedPhotoLibrary.PerformChanges(() =>
			{
				var request = PHAssetChangeRequest.FromImage(uiImage);
			});
		}
		catch (Exception ex)
		{
			await ManejoErrores.MostrarMensajeErrorAsync(ex);
		}
#else
		await Task.CompletedTask;
#endif
	}

	async Task EliminarImagenesPreviasIosAsync(string prefijoArchivo)
	{
#if IOS
		try
		{
			var opciones = new PHFetchOptions
			{
				SortDescriptors = new[] { new Foundation.NSSortDescriptor("creationDate", false) }
			};

			var assets = PHAsset.FetchAssets(PHAssetMediaType.Image, opciones);

			var aEliminar = new List<PHAsset>();

			foreach (PHAsset asset in assets)
			{
				var resources = PHAssetResource.GetAssetResources(asset);
				var coincide = resources.Any(r =>
					r.OriginalFilename.Contains(prefijoArchivo, StringComparison.OrdinalIgnoreCase));

				if (coincide)
					aEliminar.Add(asset);
			}

			if (aEliminar.Count == 0)
				return;

			var arr = aEliminar.ToArray();

			PHPhotoLibrary.SharedPhotoLibrary.PerformChanges(() =>
			{
				PHAssetChangeRequest.DeleteAssets(arr);
			});
		}
		catch (Exception ex)
		{
			await ManejoErrores.MostrarMensajeErrorAsync(ex);
		}
#else
		await Task.CompletedTask;
#endif
	}

	async Task<byte[]?> ObtenerMarcaAguaEstadoCuentaAsync()
	{
		try
		{
			string ruta = Preferences.Get("PreRutaLogoEmpresaEstadoCuenta", "");
			if (string.IsNullOrWhiteSpace(ruta))
				return null;

			if (File.Exists(ruta))
				return await File.ReadAllBytesAsync(ruta);

			if (Uri.TryCreate(ruta, UriKind.Absolute, out var uri))
			{
				using var localClient = new HttpClient();
				return await localClient.GetByteArrayAsync(uri);
			}
		}
		catch
		{
			// no interrumpir proceso si falla marca de agua
		}

		return null;
	}
	#endregion

	[RelayCommand]
	async Task EnviarEstadoCuentaSms()
	{
		if (Sms.Default.IsComposeSupported)
		{

			string[] recipients = [Cliente.NumeroContactoCliente];

			var message = new SmsMessage($"Sr(a) usuario(a), el estado de cuenta de su crédito No.{Prestamo.IdPrestamo} es el siguiente: Fecha inicial {Prestamo.FechaPrestamo.Date}, valor del crédito {Prestamo.ValorPrestamo.ToString("C2")}, último pago realizado el {fechaUltimoAbono} por valor de {Convert.ToDecimal(ultimoAbono).ToString("C2")}, cuotas pagadas {CuotasPagadas}. Su nuevo saldo es {Prestamo.Saldo.ToString("C2")}", recipients);

			await Sms.Default.ComposeAsync(message);
		}
	}

	[RelayCommand]
	async Task ImprimirTicket()
	{
		try
		{
			var blue = DependencyService.Resolve<IBlueToothService>();
			var validarBluetooth = blue.ValidarBluetooth();

			if (validarBluetooth)
			{
				if (!string.IsNullOrEmpty(Preferences.Get("PreNombreImpresora", "")))
				{

					string atendidoPor = string.Empty;

					if (Preferences.Get("PreRolLogueado", "") == "Cobrador")
						atendidoPor = $"\nAtendido por: {Preferences.Get("PreNombreCobradorLogueado", "")}";

					if (Preferences.Get("PreMostrarEmpresaEnEstadoCuenta", "") == "Y")
					{

						if (IsVisibleCuotasAtrasadas)
						{
							await blue.Print(Preferences.Get("PreNombreImpresora", ""),
					$"{Preferences.Get("PreNombreEmpresa", "")}\n\n" +
					$"{Preferences.Get("PreDireccionEmpresa", "")}\n\n" +
					$"Tel: {Preferences.Get("PreTelefonoEmpresa", "")}\n\n" +
					$"****************\n" +
					$"ESTADO DE CUENTA\n" +
					$"****************\n\n" +
					$"Sr(a) {Cliente.NombreCompletoCliente}\n" +
					$"El estado de cuenta de su\n" +
					 $"credito No.{Prestamo.IdPrestamo} es el siguiente:\n\n" +
					$"Fecha inicial {Prestamo.FechaPrestamo.ToShortDateString()}.\n\n" +
					$"Valor del credito {Prestamo.ValorPrestamo.ToString("C2")}.\n\n" +
					$"Ultimo pago realizado el\n" +
					$"{fechaUltimoAbono} por {Convert.ToDecimal(ultimoAbono).ToString("C2")}.\n\n" +
						$"Cuotas pagadas {CuotasPagadasDe}.\n\n" +
						$"Cuotas atrasadas {CuotasAtrasadas} = {ValorCuotasEnAtraso}.\n\n" +
					$"Su nuevo saldo es {Prestamo.Saldo.ToString("C2")}.{ultimoAbonoInteresMora}\n\n" +
					$"*******************************\n" +
					$"Impreso el: {DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")}" + atendidoPor +
					$"\n*******************************\n\n\n\n");
							return;
						}

						await blue.Print(Preferences.Get("PreNombreImpresora", ""),
					$"{Preferences.Get("PreNombreEmpresa", "")}\n\n" +
					$"{Preferences.Get("PreDireccionEmpresa", "")}\n\n" +
					$"Tel: {Preferences.Get("PreTelefonoEmpresa", "")}\n\n" +
					$"****************\n" +
					$"ESTADO DE CUENTA\n" +
					$"****************\n\n" +
					$"Sr(a) {Cliente.NombreCompletoCliente}\n" +
					$"El estado de cuenta de su\n" +
					 $"credito No.{Prestamo.IdPrestamo} es el siguiente:\n\n" +
					$"Fecha inicial {Prestamo.FechaPrestamo.ToShortDateString()}.\n\n" +
					$"Valor del credito {Prestamo.ValorPrestamo.ToString("C2")}.\n\n" +
					$"Ultimo pago realizado el\n" +
					$"{fechaUltimoAbono} por {Convert.ToDecimal(ultimoAbono).ToString("C2")}.\n\n" +
						$"Cuotas pagadas {CuotasPagadasDe}.\n\n" +
						$"Cuotas atrasadas {CuotasAtrasadas}.\n\n" +
					$"Su nuevo saldo es {Prestamo.Saldo.ToString("C2")}.{ultimoAbonoInteresMora}\n\n" +
					$"*******************************\n" +
					$"Impreso el: {DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")}" + atendidoPor +
					$"\n*******************************\n\n\n\n");
						return;
					}

					await blue.Print(Preferences.Get("PreNombreImpresora", ""),
					$"****************\n" +
					$"ESTADO DE CUENTA\n" +
					$"****************\n\n" +
					$"Sr(a) {Cliente.NombreCompletoCliente}\n" +
					$"El estado de cuenta de su\n" +
					 $"credito No.{Prestamo.IdPrestamo} es el siguiente:\n\n" +
					$"Fecha inicial {Prestamo.FechaPrestamo.ToShortDateString()}.\n\n" +
					$"Valor del credito {Prestamo.ValorPrestamo.ToString("C2")}.\n\n" +
					$"Ultimo pago realizado el\n" +
					$"{fechaUltimoAbono} por {Convert.ToDecimal(ultimoAbono).ToString("C2")}.\n\n" +
					$"Cuotas pagadas {CuotasPagadasDe}.\n\n" +
					$"Cuotas atrasadas {CuotasAtrasadas}.\n\n" +
					$"Su nuevo saldo es {Prestamo.Saldo.ToString("C2")}.{ultimoAbonoInteresMora}\n\n" +
					$"*******************************\n" +
					$"Impreso el: {DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")}" + atendidoPor +
					$"\n*******************************\n\n\n\n");
					return;
				}

				await RxAlertHelper.ShowAlertAsync("Alerta", "Para poder utilizar esta opción primero debes ir al módulo de Configuraciones y seleccionar una impresora, no olvides guardar los cambios.", RxAlertType.Success);
				return;
			}

			await RxAlertHelper.ShowAlertAsync("Alerta", "Verifica que tengas activado el Bluetooth del dispositivo y la impresora encendida", RxAlertType.Success);
		}
		catch (Exception ex)
		{
			await ManejoErrores.MostrarMensajeErrorAsync(ex);
		}
	}

	[RelayCommand]
	async Task MostrarInformacion(string mensaje)
	{
		await RxAlertHelper.ShowAlertAsync("Información", mensaje, RxAlertType.Success);
	}

	#endregion Comandos

	#region Calcular Pago

	/// <summary>
	/// Calcular valores del crédito
	/// </summary>
	async Task CalcularValores()
	{
		try
		{
			//Pagos
			var listaPagos = await _pagoService.ObtenerPagosPorIdPrestamo(Prestamo.IdPrestamo.ToString());

			var pagos = listaPagos.Success ? listaPagos.Data : new List<PagoModel>();

			var pagosPorCuota = pagos.Where((PagoModel a) => a.TipoPago == "Pago a cuota")
							  .OrderByDescending((PagoModel a) => a.IdPago);

			decimal totalPagado = pagosPorCuota.Sum((PagoModel pago) => pago.ValorPago);

			var ultimo = pagosPorCuota.FirstOrDefault();

			if (ultimo != null && ultimoAbono == "0")
			{
				ultimoAbono = ultimo.ValorPagoFormateado;
				fechaUltimoAbono = ultimo.FechaPagoEdited;
				UltimoAbonoFechaValor = string.Format("{0:C2}", Convert.ToDecimal(ultimoAbono)) + " => " + fechaUltimoAbono;
			}

			var ultimoAbonoMora = pagos.Where((PagoModel a) => a.TipoPago == "InteresMora").OrderByDescending((PagoModel a) => a.IdPago).FirstOrDefault();

			if (ultimoAbonoMora != null && string.IsNullOrEmpty(ultimoAbonoInteresMora))
			{
				fechaUltimoAbonoInteresMora = ultimoAbonoMora.FechaPagoEdited;
				ultimoAbonoInteresMora = $"\n\n===\nUltimo pago por interes de mora\nel {fechaUltimoAbonoInteresMora} por {Convert.ToDecimal(ultimoAbonoMora.ValorPagoFormateado).ToString("C2")}\n===";
				ultimoAbonoInteresMoraPng = ultimoAbonoMora.ValorPagoFormateado;
			}

			//Prestamo
			var prest = await _prestamoService.ObtenerPrestamoPorId(Prestamo.IdPrestamo.ToString());

			var prestamoConTotalAPagar = prest.Data;

			var cvPrestamo = prestamoConTotalAPagar;

			decimal montoPrestamo = cvPrestamo.TotalPagarPrestamo > 0 ? cvPrestamo.TotalPagarPrestamo : (Prestamo.ValorPrestamo + (Prestamo.ValorPrestamo * cvPrestamo.Interes / 100));

			var saldoActual = montoPrestamo - totalPagado;
			Prestamo.Saldo = saldoActual;

			ValorPagado = totalPagado;
			Interes = $"{Prestamo.Interes} % ";
			ValorSaldo = saldoActual;
			CuotaPromedio = Prestamo.CuotaPrestamo.ToString();
			ValorPago = CuotaPromedio;

			decimal cuotasParaCalcularValor = totalPagado / Prestamo.CuotaPrestamo;
			CuotasPagadas = Math.Round(cuotasParaCalcularValor, 2);

			//FechaPago
			var listaFechasPago = await _fechasPagoService.ObtenerFechasPagoPorIdPrestamo(Prestamo.IdPrestamo);

			if (!listaFechasPago.Success && listaFechasPago.Data == null)
			{
				await CrearFechasDePago();
				listaFechasPago = await _fechasPagoService.ObtenerFechasPagoPorIdPrestamo(Prestamo.IdPrestamo);
			}

			var all_dates = listaFechasPago.Data.Fechas.Split(',').Where((string s) => !string.IsNullOrEmpty(s)).ToArray();

			CuotasAtrasadas = all_dates.Count((string date) => Convert.ToDateTime(date) < DateTime.Now.Date) - CuotasPagadas;

			ValorCuotasEnAtraso = string.Format("{0:C2}", Prestamo.CuotaPrestamo * CuotasAtrasadas);

			if (CuotasAtrasadas > 0)
			{
				IsVisibleCuotasAtrasadas = true;
				IsVisibleValorMora = true;

				decimal porcenInteresAtraso = Convert.ToDecimal(Preferences.Get("PrePorcentajeInteresPorAtraso", "0"));
				MoraCuotasAtrasadas = string.Format("{0:C2}", Prestamo.CuotaPrestamo * CuotasAtrasadas * porcenInteresAtraso / 100);
				IsVisibleGridCheckbox = true;
			}
			else
			{
				IsVisibleCuotasAtrasadas = false;
				IsVisibleValorMora = false;
				IsVisibleGridCheckbox = false;
				CuotasAtrasadas = 0;
			}

			CuotasPagadasDe = $"{CuotasPagadas:N2} de {Prestamo.CantidadCuotasPrestamo}";

			await ActualizarEstadoPrestamo();

			if (enviarMensajeCredito)
			{
				WeakReferenceMessenger.Default
				.Send(new SendCreditoMessage(Prestamo));
			}
		}
		catch (Exception ex)
		{
			await ManejoErrores.MostrarMensajeErrorAsync(ex);
		}
	}
	private async Task ActualizarEstadoPrestamo()
	{
		if (ValorSaldo <= decimal.Zero)
		{
			Prestamo.Saldo = decimal.Zero;
			Prestamo.EstadoPrestamo = 1;

			if (!Prestamo.FechaLiquidacion.HasValue)
				Prestamo.FechaLiquidacion = DateTime.Today;
		}
		else
		{
			Prestamo.Saldo = ValorSaldo;
			Prestamo.EstadoPrestamo = 0;
			Prestamo.FechaLiquidacion = null;
		}

		await _prestamoService.ActualizarSaldoEnPrestamo(Prestamo);
	}

	private async Task ActualizarFechaVencimientoPrestamo()
	{
		try
		{
			Prestamo.FechaVencimiento = fechaVencimiento;

			await _prestamoService.CrearActualizarPrestamo(Prestamo);

			var miSaldoCliente = await _clienteService.ObtenerSaldoDelCliente(Cliente.IdCliente.ToString());

			Cliente.Saldo = string.IsNullOrEmpty(miSaldoCliente.Data.MiSaldo)
				? 0
				: Convert.ToDecimal(miSaldoCliente.Data.MiSaldo.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture);

			await _clienteService.ActualizarSaldoEnCliente(Cliente);
		}
		catch (Exception ex)
		{
			await ManejoErrores.MostrarMensajeErrorAsync(ex);
		}
	}

	private async Task ActualizarSaldoEnCliente(decimal miSaldoActualizado)
	{
		Cliente.Saldo = miSaldoActualizado;
		_saldoTotalActual = Cliente.Saldo;

		await _clienteService.ActualizarSaldoEnCliente(Cliente);
	}

	public static DateTime ObtenerDiasDePagoSinDomingo(int espera, DateTime fechaPrestamo)
	{
		var fecha = fechaPrestamo;
		int i = 0;
		while (i < espera)
		{
			while (fecha.DayOfWeek == DayOfWeek.Saturday)
			{
				fecha = fecha.AddDays(1.0);
			}
			fecha = fecha.AddDays(1.0);
			i++;
		}
		return fecha;
	}

	public async Task<Location> ObtenerUbicacion()
	{
		try
		{
			var request = new GeolocationRequest
			{
				DesiredAccuracy = GeolocationAccuracy.Default,
				Timeout = TimeSpan.FromSeconds(10) // Opcional: timeout
			};

			var location = await Geolocation.GetLocationAsync(request);

			if (location != null)
				return location;
		}
		catch(Exception ex)
		{
			await ManejoErrores.MostrarMensajeErrorAsync(ex);
		}

		return null;
	}

	#endregion Calcular Pago
}
