/*
 * A messenger message carrying a RutaModel; it has its own type so recipients can register for it
 * alone.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace JALRONO.Models.SendMessages;
public class SendRutaEliminadaMessage : ValueChangedMessage<RutaModel>
{
    public SendRutaEliminadaMessage(RutaModel value) : base(value){

    }
}
