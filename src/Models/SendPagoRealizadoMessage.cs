/*
 * A messenger message carrying a ClienteModel, told apart from the other client messages only by
 * its type.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace JALRONO.Models;
public class SendPagoRealizadoMessage : ValueChangedMessage<ClienteModel>
{
    public SendPagoRealizadoMessage(ClienteModel value) : base(value){

    }
}
