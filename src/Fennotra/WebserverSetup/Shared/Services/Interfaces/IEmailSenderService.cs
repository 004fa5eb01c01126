/*
 * An interface with no members, so implementing it requires nothing.
 */
namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IEmailSenderService
    {
    }
}
