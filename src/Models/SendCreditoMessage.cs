/*
 * A messenger message carrying a PrestamoModel in its Value property.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace JALRONO.Models;
public class SendCreditoMessage : ValueChangedMessage<PrestamoModel>
{
    public SendCreditoMessage(PrestamoModel value) : base(value){

    }
}
