// Project namespaces every file may use (ListaClientesViewModel and AcercaDeViewModel rely on them).
global using CommunityToolkit.Mvvm.ComponentModel;
global using JALRONO.Controls;
global using JALRONO.Helpers;
global using JALRONO.Helpers.Enums.RX.Helpers;
global using JALRONO.Interfaces;
global using JALRONO.Models;
global using JALRONO.Models.Responses;
global using JALRONO.Resources.Languages;
global using JALRONO.Resources.Shared;
global using JALRONO.Services;
global using JALRONO.Views;
