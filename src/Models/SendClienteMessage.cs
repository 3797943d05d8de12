/*
 * A messenger message carrying a ClienteModel in its Value property.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace JALRONO.Models;
public class SendClienteMessage : ValueChangedMessage<ClienteModel>
{
    public SendClienteMessage(ClienteModel value) : base(value){

    }
}
