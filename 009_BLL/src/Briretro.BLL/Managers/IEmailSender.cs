/*
 * Contract for sending one mail described by an EmailSettings object.
 */
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    public interface IEmailSender
    {
        void SendEmail(EmailSettings settings);
    }
}
