/*
 * Plain data shape for the result of adding a customer: error and message strings, two customer
 * ids and two key strings.
 */
namespace Entities
{
    public  class AddCustomerResponceModel
    {
        public string error { get; set; }
        public string message { get; set; }
        public int customerId { get; set; }
        public int welravexCustomerId { get; set; }
        public string installationKey { get; set; }
        public string deinstallationKey { get; set; }


    }
}
