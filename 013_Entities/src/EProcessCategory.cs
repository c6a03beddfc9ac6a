/*
 * Process categories numbered from Undefined 0, the default, up to Others at 8.
 */
namespace Entities
{
    public enum EProcessCategory
    {
        Undefined = 0,
        EFSS,
        WebMail,
        MailClients,
        CommuinicationServices,
        SocialNetworks,
        ProffesionalServices,
        TransferServices,
        Others
    }
}
