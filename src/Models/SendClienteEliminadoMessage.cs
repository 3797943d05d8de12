/*
 * A messenger message whose Value carries a ClienteModel; it has its own type so recipients can
 * register for it alone.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace JALRONO.Models;
public class SendClienteEliminadoMessage : ValueChangedMessage<ClienteModel>
{
    public SendClienteEliminadoMessage(ClienteModel value) : base(value){

    }
}
