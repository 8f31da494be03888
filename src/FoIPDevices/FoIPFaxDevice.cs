namespace FoIPDevices
{
    using System;
    using ComDevices;

    /// <summary>
    /// A fax line of a FoIP account. It sends as a modem does, but through the FoIP gateway's route,
    /// which takes the number led by the account's two-digit id (extid).
    /// </summary>
    public class FoIPFaxDevice : ComFaxDevice
    {
        protected override string DialNumber(string phone)
        {
            int foipNumber = 0;
            Int32.TryParse(extid, out foipNumber);
            return String.Format("{0:00}", foipNumber) + phone;
        }
    }
}
