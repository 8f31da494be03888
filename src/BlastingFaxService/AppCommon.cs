/*
 * Holds the plain data types used across the service: Settings keeps application options, FaxEx
 * and ServerSettings group string values, and ResponseData and RequestState carry the result and
 * working state of an HTTP request. The only member with a side effect is the SettingDataPath
 * setter, which pushes four derived folder paths into FaxUtilities.AppContext. Every other
 * property only reads or writes its private backing field, with no validation. Members declared as
 * public fields rather than properties are not seen by ClassValueCopier.CopyPropertyValues.
 */
using System;

namespace BlastingFaxService
{
    public class Settings
    {
        /// <summary>
        /// Public field, so it defaults to false and is skipped by CopyPropertyValues, which reads
        /// properties only.
        /// </summary>
        public bool SettingEnableLog;
        /// <summary>
        /// Each assignment rebuilds the Fax, Upload, Covers and Logs paths under the new root. For
        /// example, C:\Data gives C:\Data\Fax, while an empty string gives the bare relative names
        /// such as Fax. With null, the field is stored and then Path.Combine throws before any
        /// AppContext path changes.
        /// </summary>
        public string SettingDataPath
        {
            get
            {
                return pSettingDataPath;
            }
            set
            {
                {
                    pSettingDataPath = value;
                    FaxUtilities.AppContext.FaxPath = System.IO.Path.Combine(pSettingDataPath, "Fax");
                    FaxUtilities.AppContext.UploadPath = System.IO.Path.Combine(pSettingDataPath, "Upload");
                    FaxUtilities.AppContext.CoverPath = System.IO.Path.Combine(pSettingDataPath, "Covers");
                    FaxUtilities.AppContext.LogPath = System.IO.Path.Combine(pSettingDataPath, "Logs");
                }
            }
        }
        /// <summary>
        /// Kept as text, so callers must parse it to get a number. Being a field, it is not copied
        /// by CopyPropertyValues.
        /// </summary>
        public string SettingWebPort;
        public bool SettingRemoveCoverpageOnlyFile;
        private string pSettingDataPath;

        public Settings()
        {
            SettingWebPort = "7070";
            // Writes the backing field directly and bypasses the setter, so constructing Settings
            // leaves the AppContext paths untouched until SettingDataPath is assigned.
            pSettingDataPath = "";
        }

    }

    /// <summary>
    /// Five string properties, each a plain wrapper over its private field, with no trimming or
    /// checks.
    /// </summary>
    public class FaxEx
    {

        public string ProjectID
        {
            get
            {
                return pProjectID;
            }
            set
            {
                pProjectID = value;
            }
        }

        public string FaxID
        {
            get
            {
                return pFaxID;
            }
            set
            {
                pFaxID = value;
            }
        }

        public string Phone
        {
            get
            {
                return pPhone;
            }
            set
            {
                pPhone = value;
            }
        }

        public string Faxfile
        {
            get
            {
                return pFaxfile;
            }
            set
            {
                pFaxfile = value;
            }
        }

        public string Coverfile
        {
            get
            {
                return pCoverfile;
            }
            set
            {
                pCoverfile = value;
            }
        }

        private string pProjectID;
        private string pFaxID;
        private string pPhone;
        private string pFaxfile;
        private string pCoverfile;

        /// <summary>
        /// Empties four of the five strings. Coverfile is not set here and stays null until
        /// assigned.
        /// </summary>
        public FaxEx()
        {
            ProjectID = "";
            FaxID = "";
            Phone = "";
            Faxfile = "";
        }
    }


    /// <summary>
    /// Seventeen string properties, each a plain wrapper over a p-prefixed field. None are
    /// validated, so values such as SipPort or Resolution stay free text.
    /// </summary>
    public class ServerSettings
    {
        public string Company
        {
            get
            {
                return pCompany;
            }
            set
            {
                pCompany = value;
            }
        }

        public string Fullname
        {
            get
            {
                return pFullname;
            }
            set
            {
                pFullname = value;
            }
        }

        public string Phone
        {
            get
            {
                return pPhone;
            }
            set
            {
                pPhone = value;
            }
        }

        public string FaxNo
        {
            get
            {
                return pFaxno;
            }
            set
            {
                pFaxno = value;
            }
        }

        public string Email
        {
            get
            {
                return pEmail;
            }
            set
            {
                pEmail = value;
            }
        }

        public string Website
        {
            get
            {
                return pWebsite;
            }
            set
            {
                pWebsite = value;
            }
        }

        public string Address
        {
            get
            {
                return pAddress;
            }
            set
            {
                pAddress = value;
            }
        }

        public string Zip
        {
            get
            {
                return pZip;
            }
            set
            {
                pZip = value;
            }
        }

        public string LocalID
        {
            get
            {
                return pLocalID;
            }
            set
            {
                pLocalID = value;
            }
        }

        public string Resolution
        {
            get
            {
                return pResolution;
            }
            set
            {
                pResolution = value;
            }
        }

        public string SipProxy
        {
            get
            {
                return pSipProxy;
            }
            set
            {
                pSipProxy = value;
            }
        }

        public string SipProxyuser
        {
            get
            {
                return pSipProxyuser;
            }
            set
            {
                pSipProxyuser = value;
            }
        }

        public string SipProxypwd
        {
            get
            {
                return pSipProxypwd;
            }
            set
            {
                pSipProxypwd = value;
            }
        }

        public string SipStun
        {
            get
            {
                return pSipStun;
            }
            set
            {
                pSipStun = value;
            }
        }

        public string SipRedu
        {
            get
            {
                return pSipRedu;
            }
            set
            {
                pSipRedu = value;
            }
        }

        public string SipIpaddress
        {
            get
            {
                return pSipIpaddress;
            }
            set
            {
                pSipIpaddress = value;
            }
        }

        public string SipPort
        {
            get
            {
                return pSipPort;
            }
            set
            {
                pSipPort = value;
            }
        }

        private string pCompany;
        private string pFullname;
        private string pPhone;
        private string pFaxno;
        private string pEmail;
        private string pWebsite;
        private string pAddress;
        private string pZip;
        private string pLocalID;
        private string pResolution;

        private string pSipProxy;
        private string pSipProxyuser;
        private string pSipProxypwd;
        private string pSipStun;
        private string pSipRedu;
        private string pSipIpaddress;
        private string pSipPort;

        /// <summary>
        /// Every property starts as an empty string, so a fresh instance returns no nulls. Because
        /// they are properties, CopyPropertyValues can copy all of them between instances.
        /// </summary>
        public ServerSettings()
        {
            Company = "";
            FaxNo = "";
            Fullname = "";
            Phone = "";
            Email = "";
            Website = "";

            Address = "";
            Zip = "";

            LocalID = "";
            Resolution = "";

            SipProxy = "";
            SipProxyuser = "";
            SipProxypwd = "";
            SipStun = "";
            SipRedu = "";
            SipIpaddress = "";
            SipPort = "";
        }

    }

    /// <summary>
    /// The constructor sets only the two strings, so IsCanceld starts false and Content starts null
    /// until something assigns it.
    /// </summary>
    public class ResponseData
    {
        public bool IsCanceld;
        public string StatusCode;
        public string Message;
        public byte[] Content;
        public ResponseData()
        {
            StatusCode = "";
            Message = "";
        }
    }

    /// <summary>
    /// State of one asynchronous request: the request, its response and stream, the read buffer,
    /// the decoder of the response's character set and the text read so far.
    /// </summary>
    public class RequestState
    {
        public System.Net.HttpWebRequest request;
        public System.Net.HttpWebResponse response;
        public System.IO.Stream streamResponse;
        /// <summary>
        /// Allocated once per state object at 1024 bytes, so a single read into it can take at most
        /// that many bytes.
        /// </summary>
        public byte[] BufferRead = new byte[1024];
        public System.Text.Decoder decoder;
        /// <summary>
        /// Starts empty rather than null, so decoded text can be appended from the first read
        /// onward.
        /// </summary>
        public System.Text.StringBuilder requestData = new System.Text.StringBuilder();
    }

}
