/*
 * Holds a map pin: its label, address text and an optional MAUI Location.
 */
using Microsoft.Maui.Devices.Sensors;

namespace JALRONO.Models;

public class PinModel
{
    public string? Label { get; set; }
    public string? Address { get; set; }
    public Location? Location { get; set; }
}
