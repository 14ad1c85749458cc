using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace TorleNo
{
    /// <summary>
    /// Estructura para trabajar con LSIDs
    /// </summary>
    public class LSIDStruct
    {
        //Los campos
        private string fullLSID;
        private string authority;
        private string nameSpace;
        private string LSIDobject;
        private string revision;
        private string authorityServer = null;
        private WebClient webClient = null;
        private List<LSIDService> _AuthorityWebServices;
        private List<LSIDService> _DataWebServices;
        private LSIDResolveCompletedEventArgs LastLSIDevent;
        private LSIDResult _LSIDResult;
        private string _CurrentStep;
        private int _CurrentStepCount;
        public const int MaxResolvingSteps = 4;

        /// <summary>
        /// Direcciones donde se busca el servidor de la autoridad del LSID ({0} = autoridad), en orden (ajuste;
        /// el servidor local de sustitución de stubs/LocalServices también las atiende)
        /// </summary>
        public static string LSIDAuthorityServer1 = "http://lsid.{0}";
        public static string LSIDAuthorityServer2 = "http://www.{0}";

        //eventos
        public delegate void LSIDResolveCompletedEventHandler(object sender, LSIDResolveCompletedEventArgs e);
        public event LSIDResolveCompletedEventHandler LSIDResolveCompleted;

        /// <summary>
        /// Constructor de la estructura
        /// </summary>
        /// <param name="LSID">Un texto de LSID</param>
        public LSIDStruct(string LSID)
        {
            fullLSID = LSID;
            _valid = IsValidLSID(LSID);
            //Separar LSID si es correcto
            
            if (_valid)
            {
                string[] subcad = LSID.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                authority = subcad[2];
                nameSpace = subcad[3];
                LSIDobject = subcad[4];
                if (subcad.Count() == 6)
                    revision = subcad[5];
            }
        }

        /// <summary>
        /// Comprueba que un texto es un LSID correcto
        /// </summary>
        /// <param name="LSID">El texto del LSID</param>
        /// <returns>True si es LSID correcto</returns>
        public static bool IsValidLSID(string LSID)
        {
            if (string.IsNullOrEmpty(LSID))
                return false;
            LSID = LSID.ToLower().Trim();
            string[] subcad = LSID.ToString().Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
            if (subcad == null || subcad.Count() < 5 || subcad.Count() > 6)
                return false;
            if (subcad[0] != "urn")
                return false;
            if (subcad[1] != "lsid")
                return false;
            return true;
        }

        /// <summary>
        /// Dice si un texto es una LSID inválida pero que probablemente quería ser un LSID
        /// </summary>
        /// <param name="LSID">Texto a evaluar</param>
        /// <returns>True si así parece</returns>
        public static bool StartsAsLSID(string LSID)
        {
            if (string.IsNullOrEmpty(LSID))
                return false;
            return LSID.Trim().StartsWith("urn:lsid");
        }

        /// <summary>
        /// Comprueba que un texto es un LSID correcto
        /// </summary>
        /// <param name="LSID">El texto del LSID</param>
        /// <returns>Si el LSID es correcto y además pertenece a un nombre en el dominio de datos</returns>
        public static bool IsValidNameResourceLSID(string LSID)
        {
            if (string.IsNullOrEmpty(LSID))
                return false;
            LSID = LSID.ToLower().Trim();
            string[] subcad = LSID.ToString().Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
            if (subcad == null || subcad.Count() < 5 || subcad.Count() > 6)
                return false;
            if (subcad[0] != "urn")
                return false;
            if (subcad[1] != "lsid")
                return false;
            if (subcad[3] != "names")
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Comprueba que un texto es un LSID correcto
        /// </summary>
        /// <param name="LSID">El texto del LSID</param>
        /// <returns>Si el LSID es correcto y además pertenece a un taxon en el dominio de datos</returns>
        public static bool IsValidTaxonResourceLSID(string LSID)
        {
            if (string.IsNullOrEmpty(LSID))
                return false;
            LSID = LSID.ToLower().Trim();
            string[] subcad = LSID.ToString().Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
            if (subcad == null || subcad.Count() < 5 || subcad.Count() > 6)
                return false;
            if (subcad[0] != "urn")
                return false;
            if (subcad[1] != "lsid")
                return false;
            if (subcad[3] != "taxname" && subcad[3] != "taxon" && subcad[3] != "itis_tsn")
                return false;
            return true;
        }

        #region Propiedades


        /// <summary>
        /// Devuelve la lista de servicios de autoridad consistentes en resolver el LSID
        /// </summary>
        public List<LSIDService> AuthorityWebServices
        {
            get
            {
                return _AuthorityWebServices;
            }
        }

        /// <summary>
        /// Devuelve la lista de servicios de datos consistentes en resolver el LSID
        /// </summary>
        public List<LSIDService> DataWebServices
        {
            get
            {
                return _DataWebServices;
            }
        }

        /// <summary>
        /// Devuelve los argumentos del evento de última devolución con el resultado de resolución del LSID
        /// </summary>
        public LSIDResolveCompletedEventArgs LastLSIDResolveEvent
        {
            get
            {
                return LastLSIDevent;
            }
        }

        /// <summary>
        /// Devuelve la información del LSID resuelto o nulo si hay error en la resolución
        /// </summary>
        public LSIDResult LSIDCurrentResult
        {
            get
            {
                return _LSIDResult;
            }
        }

        /// <summary>
        /// DEvuelve el paso en que se encuentra la operación asíncrona
        /// </summary>
        public string CurrentStep
        {
            get
            {
                return _CurrentStep;
            }
        }

        /// <summary>
        /// Devuelve el número de pasos actual le la operación asincrona de resolución
        /// </summary>
        public int CurrentStepCount
        {
            get
            {
                return _CurrentStepCount;
            }
        }

        private bool _valid = false;
        /// <summary>
        /// Si el texto del LSID tiene un formato correcto
        /// </summary>
        public bool Valid
        {
            get
            {
                return _valid;
            }
        }

        /// <summary>
        /// El texto completo del LSID original
        /// </summary>
        public string FullLSID
        {
            get
            {
                return fullLSID;
            }
        }

        /// <summary>
        /// El nombre del dominio al que pertenece el LSID
        /// </summary>
        public string Authority
        {
            get
            {
                return authority;
            }
        }

        public string LSIDNameSpace
        {
            get
            {
                return nameSpace;
            }
        }

        /// <summary>
        /// El texto del identificador único del LSID en su dominio
        /// *El valor del taxon en este dominio
        /// </summary>
        public string LSIDObject
        {
            get
            {
                return LSIDobject;
            }
        }

        /// <summary>
        /// El número de revisión o null si no se incluye
        /// </summary>
        public string Revision
        {
            get
            {
                return revision;
            }
        }

        #endregion

        #region Métodos Públicos

        /// <summary>
        /// Busca la posición del http binding del servicio de metadatos dentro de los servicios disponibles
        /// </summary>
        /// <returns>Texto con la localización del servicio. Null si no se ha podido encontrar</returns>
        public string GetMetadataHTTPBindingLocation()
        {
            if (_AuthorityWebServices == null || _AuthorityWebServices.Count == 0)
                return null;
            LSIDPort theport = null;
            foreach (LSIDService service in _AuthorityWebServices)
            {
                theport = service.Ports.FirstOrDefault(op => op.Binding.ToLower().Contains("authorityhttpbinding"));
                if (theport != null)
                {
                    break;
                }
            }
            if (theport == null)
                return null;
            return theport.AddressLocation.TrimEnd('/') + "/authority/?";
        }

        /// <summary>
        /// Busca la posición del http binding del servicio de resolución de metadatos dentro de los servicios disponibles
        /// </summary>
        /// <returns>Texto con la localización del servicio. Null si no se ha podido encontrar</returns>
        public string GetMetadataResolverService()
        {
            if (_DataWebServices == null || _DataWebServices.Count == 0)
                return null;
            LSIDPort theport = null;
            foreach (LSIDService service in _DataWebServices)
            {
                theport = service.Ports.FirstOrDefault(op => op.Binding.ToLower().Contains("metadatahttpbinding"));
                if (theport != null)
                {
                    break;
                }
            }
            if (theport == null)
                return null;
            return theport.AddressLocation.TrimEnd('/');
        }

        /// <summary>
        /// Busca el índice del LSIDServer si se conoce la localización
        /// </summary>
        /// <returns>Url del servidor si consigue encontrarlo, en caso contrario null</returns>
        public string SearchAuthorityServer() 
        { 
			try{
				_CurrentStep = "Connecting to LSID authority server";
				_CurrentStepCount = 1;
				authorityServer=null;
				using (Ping pingSender = new Ping())
				{
				string ARIserver = string.Format(LSIDAuthorityServer1, Authority);
			    PingReply reply = null;
				try
				{
					reply = pingSender.Send(new Uri(ARIserver).Host);
					if (reply.Status == IPStatus.Success)
					{
						authorityServer = ARIserver;
						return ARIserver;
					}
				}
				catch{}
				ARIserver = string.Format(LSIDAuthorityServer2, Authority);
				try{
					reply = pingSender.Send(new Uri(ARIserver).Host);
					if(reply.Status == IPStatus.Success)
					{
						authorityServer = ARIserver;
						return ARIserver;
					}
				}
				catch{}
				return null;
				}
			}
			catch (Exception )
			{
                return null;
			}
        }

        /// <summary>
        /// Realiza el proceso de resolución del LSID de forma asíncrona
        /// </summary>
        public void ResolveLSIDAsync()
        {
            GetAuthorityServiceAsync();
        }

        /// <summary>
        /// Cancela una operación de resolución de LSID asíncrona
        /// </summary>
        public void CancelAsyncResolving()
        {
            if (webClient != null && webClient.IsBusy)
            {
                try
                {
                    webClient.CancelAsync();
                }
                catch{}
            }
        }
        #endregion

        #region Métodos Internos

        /// <summary>
        /// Arranca el proceso completo resolución asíncrona del LSID
        /// </summary>
        private void GetAuthorityServiceAsync()
        {
            _CurrentStep = "Getting LSID authority services metadata";
            _CurrentStepCount = 2;
            if (webClient != null && webClient.IsBusy)
            {
                try
                {
                    webClient.CancelAsync();
                }
                catch { }
            }
            _LSIDResult = null;
            _AuthorityWebServices = null;
            _DataWebServices = null;
            if (authorityServer == null)
                SearchAuthorityServer();
            if (authorityServer == null)
            {
                LastLSIDevent = new LSIDResolveCompletedEventArgs();
                LastLSIDevent.Error = true;
                LastLSIDevent.ErrorMsg = "LSID authority server is not responding";
                if (LSIDResolveCompleted != null)
                {
                    LSIDResolveCompleted(this, LastLSIDevent);
                }
                return;            
            }
            webClient = new WebClient();
            webClient.DownloadStringCompleted += new DownloadStringCompletedEventHandler(AuthorityWSDCompleted);
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
            webClient.DownloadStringAsync(new Uri(authorityServer + "/authority/"));

        }

        /// <summary>
        /// Da errores que podrán ser capturados desde el invocador
        /// </summary>
        /// <param name="sender">Lo ignoramos</param>
        /// <param name="e">Los argumentos de evento del error surgido</param>
        void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            LastLSIDevent = new LSIDResolveCompletedEventArgs();
			LastLSIDevent = new LSIDResolveCompletedEventArgs();
			LastLSIDevent.Error = true;
			LastLSIDevent.ErrorMsg = e.Exception.Message;
            if (LSIDResolveCompleted != null)
            {
                LSIDResolveCompleted(this, LastLSIDevent);
            }
        }

        /// <summary>
        /// Respuesta a la solicitud de devolución del fichero WSDL de descripción de los servicios ofrecidos por el LSID Authority correspondiente
        /// </summary>
        /// <param name="sender">Parámetro que ignoramos</param>
        /// <param name="e">Argumentos de evento pasados por la llamada</param>
        private void AuthorityWSDCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            try
			{
				Application.ThreadException -= new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);	
				if ((e.Cancelled || e.Error != null) || string.IsNullOrEmpty(e.Result.Trim()))
				{
					LastLSIDevent = new LSIDResolveCompletedEventArgs();
					if (e.Cancelled)
					{
						LastLSIDevent.Cancelled = true;
					}
					else if (e.Error != null || string.IsNullOrEmpty(e.Result.Trim()))
					{
						LastLSIDevent.Error = true;
						if (e.Error != null)
							LastLSIDevent.ErrorMsg = e.Error.Message;
						else
							LastLSIDevent.ErrorMsg = "No answer from LSID authority server";
					}
					if (LSIDResolveCompleted != null)
					{
						LSIDResolveCompleted(this, LastLSIDevent);
					}
				}
				else
				{
					ParseLSIDAuthorityWSDL(e.Result);
				}
			}
			finally
			{
				if (sender is WebClient) ((WebClient)sender).Dispose();
			}
        }

        /// <summary>
        /// Parsea los metadatos para averiguar dónde invocar el servicio para averiguar el LSID o el nombre del HTTP Binding
        /// </summary>
        /// <param name="XMLData">Buffer con la cadena a procesar</param>
        private void ParseLSIDAuthorityWSDL(string XMLData)
        {
            try
            {
            XMLData = XMLUtils.EliminarXmlCharsInvalidos(XMLData);
            
            XElement xmldata = XElement.Parse(XMLData);
            XNamespace wsdlns = xmldata.GetNamespaceOfPrefix("wsdl");
            if (wsdlns == null)
                wsdlns = xmldata.Name.Namespace;

            _AuthorityWebServices = new List<LSIDService>();
            foreach (XElement service in xmldata.Elements(wsdlns+"service"))
            {
                LSIDService lsidserv = new LSIDService();
                lsidserv.ServiceName = service.Attribute("name").Value;
                foreach (XElement theport in service.Elements()) //no hay namespace en esta lista de puertos
                {
                    LSIDPort lsidport = new LSIDPort();
                    lsidport.PortName = theport.Attribute("name").Value;
                    lsidport.Binding = theport.Attribute("binding").Value;
                    lsidport.AddressLocation = theport.Elements().First().Attribute("location").Value;
                    lsidserv.Ports.Add(lsidport);
                }
                _AuthorityWebServices.Add(lsidserv);
            }
            }
            catch (Exception ex)
            {
                LastLSIDevent = new LSIDResolveCompletedEventArgs();
                LastLSIDevent.Error = true;
                LastLSIDevent.ErrorMsg = ex.Message;
                if (LSIDResolveCompleted != null)
                {
                    LSIDResolveCompleted(this, LastLSIDevent);
                }
                return;
            }
            if (_AuthorityWebServices.Count == 0)
            {
                LastLSIDevent = new LSIDResolveCompletedEventArgs();
                LastLSIDevent.Error = true;
				LastLSIDevent.ErrorMsg = "No resolving services found in LSID authority server";
                if (LSIDResolveCompleted != null)
                {
                    LSIDResolveCompleted(this, LastLSIDevent);
                }
            }
            else
            {
                GetMetadataResolverServiceList();
            }
        }

        /// <summary>
        /// Arranca la descarga del WSDL de metadatos que definirá el servicio para invocar en la petición de LSID
        /// </summary>
        private void GetMetadataResolverServiceList()
        {
            _CurrentStep = "Getting LSID authority metadata resolving service";
            _CurrentStepCount = 3;
            string metadataService = GetMetadataHTTPBindingLocation();
            if (metadataService == null)
            {
                LastLSIDevent = new LSIDResolveCompletedEventArgs();
                LastLSIDevent.Error = true;
                LastLSIDevent.ErrorMsg = "No resolving services found in LSID authority server";
                if (LSIDResolveCompleted != null)
                {
                    LSIDResolveCompleted(this, LastLSIDevent);
                }
                return;
            }
            webClient = new WebClient();
            webClient.DownloadStringCompleted += new DownloadStringCompletedEventHandler(GetMetadataServiceCompleted);
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
            webClient.DownloadStringAsync(new Uri(metadataService + "lsid=" + FullLSID));
        }

        /// <summary>
        /// Respuesta a la solicitud de devolución del fichero WSDL de descripción de metadatos que resolverá los LSIDs
        /// </summary>
        /// <param name="sender">Parámetro que ignoramos</param>
        /// <param name="e">Argumentos de evento pasados por la llamada</param>
        private void GetMetadataServiceCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            try
			{
				Application.ThreadException -= new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);	
				if ((e.Cancelled || e.Error != null) || string.IsNullOrEmpty(e.Result.Trim()))
				{
					LastLSIDevent = new LSIDResolveCompletedEventArgs();
					if (e.Cancelled)
					{
						LastLSIDevent.Cancelled = true;
					}
					else if (e.Error != null || string.IsNullOrEmpty(e.Result.Trim()))
					{
						LastLSIDevent.Error = true;
						if (e.Error != null)
							LastLSIDevent.ErrorMsg = "An error has been returned from server. The LSID is probably incorrect."
								+ " Returned error: " + e.Error.Message;
						else
							LastLSIDevent.ErrorMsg = "No answer from LSID authority server";
					}
					if (LSIDResolveCompleted != null)
					{
						LSIDResolveCompleted(this, LastLSIDevent);
					}
				}
				else
				{
					ParseLSIDMetadataWSDL(e.Result);
				}
			}
			finally
			{
				if (sender is WebClient) ((WebClient)sender).Dispose();
			}
        }

        /// <summary>
        /// Parsea los metadatos para averiguar dónde invocar el servicio para averiguar el LSID o el nombre del HTTP Binding
        /// </summary>
        /// <param name="XMLData">Buffer con la cadena a procesar</param>
        private void ParseLSIDMetadataWSDL(string XMLData)
        {
            try
            {
            XMLData = XMLUtils.EliminarXmlCharsInvalidos(XMLData);

            XElement xmldata = XElement.Parse(XMLData);
            XNamespace wsdlns = xmldata.GetNamespaceOfPrefix("wsdl");
            if (wsdlns == null)
                wsdlns = xmldata.Name.Namespace;
            _DataWebServices = new List<LSIDService>();
            foreach (XElement service in xmldata.Elements(wsdlns + "service"))
            {
                LSIDService lsidserv = new LSIDService();
                lsidserv.ServiceName = service.Attribute("name").Value;
                foreach (XElement theport in service.Elements()) //no hay namespace en esta lista de puertos
                {
                    LSIDPort lsidport = new LSIDPort();
                    lsidport.PortName = theport.Attribute("name").Value;
                    lsidport.Binding = theport.Attribute("binding").Value;
                    lsidport.AddressLocation = theport.Elements().First().Attribute("location").Value;
                    lsidserv.Ports.Add(lsidport);
                }
                _DataWebServices.Add(lsidserv);
            }
            }
            catch (Exception ex)
            {
                LastLSIDevent = new LSIDResolveCompletedEventArgs();
                LastLSIDevent.Error = true;
                LastLSIDevent.ErrorMsg = ex.Message;
                if (LSIDResolveCompleted != null)
                {
                    LSIDResolveCompleted(this, LastLSIDevent);
                }
                return;
            }
            if (_DataWebServices.Count == 0)
            {
                LastLSIDevent = new LSIDResolveCompletedEventArgs();
                LastLSIDevent.Error = true;
				LastLSIDevent.ErrorMsg = "No data services found to resolve this kind of LSID in LSID authority server";
                if (LSIDResolveCompleted != null)
                {
                    LSIDResolveCompleted(this, LastLSIDevent);
                }
            }
            else
            {
                ResolveLSIDMetadataService();
            }
        }

        /// <summary>
        /// Arranca la descarga del WSDL de metadatos que definirá el servicio para invocar en la petición de LSID
        /// </summary>
        private void ResolveLSIDMetadataService()
        {
            _CurrentStep = "Getting LSID metadata";
            _CurrentStepCount = 4;
            string metadataService = GetMetadataResolverService();
            if (metadataService == null)
            {
                LastLSIDevent = new LSIDResolveCompletedEventArgs();
                LastLSIDevent.Error = true;
                LastLSIDevent.ErrorMsg = "No resolving services found in LSID authority server";
                if (LSIDResolveCompleted != null)
                {
                    LSIDResolveCompleted(this, LastLSIDevent);
                }
                return;
            }
            webClient = new WebClient();
            webClient.DownloadStringCompleted += new DownloadStringCompletedEventHandler(GetLSIDResolvingCompleted);
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
            webClient.DownloadStringAsync(new Uri(metadataService + "?lsid=" + FullLSID));
        }

        /// <summary>
        /// Respuesta a la solicitud de devolución del los metadatos o LSIDMetadata de LSID
        /// </summary>
        /// <param name="sender">Parámetro que ignoramos</param>
        /// <param name="e">Argumentos de evento pasados por la llamada</param>
        private void GetLSIDResolvingCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            try
			{
				Application.ThreadException -= new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
				if ((e.Cancelled || e.Error != null) || string.IsNullOrEmpty(e.Result.Trim()))
				{
					LastLSIDevent = new LSIDResolveCompletedEventArgs();
					if (e.Cancelled)
					{
						LastLSIDevent.Cancelled = true;
					}
					else if (e.Error != null || string.IsNullOrEmpty(e.Result.Trim()))
					{
						LastLSIDevent.Error = true;
						if (e.Error != null)
							LastLSIDevent.ErrorMsg = e.Error.Message;
						else
							LastLSIDevent.ErrorMsg = "No answer from LSID authority server";
					}
					if (LSIDResolveCompleted != null)
					{
						LSIDResolveCompleted(this, LastLSIDevent);
					}
				}
				else
				{
					ParseLSIDMetadataAnswer(e.Result);
				}
			}
			finally
			{
				if (sender is WebClient) ((WebClient)sender).Dispose();
			}
        }

        /// <summary>
        /// Lee el XML de salida del servicio de resolución de LSIDs
        /// </summary>
        /// <param name="XMLData">El buffer con el XML a interpretar</param>
        private void ParseLSIDMetadataAnswer(string XMLData)
        {
            string nameSpace = this.nameSpace.ToLower();
            if (nameSpace == "names")
                ParseLSIDMetadataNameAnswer(XMLData);
            else if (nameSpace == "taxon" || nameSpace == "taxname" ) 
            {
                ParseLSIDMetadataTaxonAnswer(XMLData);
            }
            else if (nameSpace == "itis_tsn")
                ParseLSIDMetadataITIS_TSNAnswer(XMLData);
            else
            {
                LastLSIDevent = new LSIDResolveCompletedEventArgs();
                LastLSIDevent.Error = true;
                LastLSIDevent.ErrorMsg = "LSID namespace not supported: " + this.nameSpace;
                if (LSIDResolveCompleted != null)
                {
                    LSIDResolveCompleted(this, LastLSIDevent);
                }
            }
            
        }

        private void ParseLSIDMetadataITIS_TSNAnswer(string XMLData)
        {
            try
            {
                XMLData = XMLUtils.EliminarXmlCharsInvalidos(XMLData);
                XElement root = XElement.Parse(XMLData);
                XNamespace tdwgTermNS = root.GetNamespaceOfPrefix(root.GetPrefixOfNamespace
                        (@"http://rs.tdwg.org/ontology/voc/TaxonName#"));
                if (tdwgTermNS == null)
                    tdwgTermNS = root.Name.Namespace;
                XNamespace rdfns = root.GetNamespaceOfPrefix("rdf");
                if (rdfns == null)
                    rdfns = root.Name.Namespace;

                XElement taxonrdf = root.Element(rdfns + "Description");
                _LSIDResult = new LSIDResult();
				if (taxonrdf.Element(tdwgTermNS + "genusPart") != null && taxonrdf.Element(tdwgTermNS + "specificEpithet") != null)
				{
					_LSIDResult.NameComplete = taxonrdf.Element(tdwgTermNS + "genusPart").Value + " " +
						taxonrdf.Element(tdwgTermNS + "specificEpithet").Value;
				}
				if (String.IsNullOrWhiteSpace(_LSIDResult.NameComplete))
				{
					_LSIDResult.NameComplete = taxonrdf.Element(tdwgTermNS + "nameComplete").Value;
				}
                _LSIDResult.RankString = taxonrdf.Element(tdwgTermNS + "rankString").Value;

                LastLSIDevent = new LSIDResolveCompletedEventArgs();
                LastLSIDevent.Error = false;
                LastLSIDevent.Resolved = true;
                LastLSIDevent.LSIDAnswer = this._LSIDResult;
                if (LSIDResolveCompleted != null)
                {
                    LSIDResolveCompleted(this, LastLSIDevent);
                }
            }
            catch (Exception ex)
            {
                LastLSIDevent = new LSIDResolveCompletedEventArgs();
                LastLSIDevent.Error = true;
                LastLSIDevent.ErrorMsg = ex.Message;
                if (LSIDResolveCompleted != null)
                {
                    LSIDResolveCompleted(this, LastLSIDevent);
                }
            }
        }

        private void ParseLSIDMetadataTaxonAnswer(string XMLData)
        {
            try
            {
                XMLData = XMLUtils.EliminarXmlCharsInvalidos(XMLData);
                XElement root = XElement.Parse(XMLData);
                XNamespace dwcNS = root.GetNamespaceOfPrefix(root.GetPrefixOfNamespace
						(@"http://rs.tdwg.org/dwc/terms/"));
                if (dwcNS == null)
                    dwcNS = root.Name.Namespace;
                XNamespace rdfns = root.GetNamespaceOfPrefix("rdf");
                if (rdfns == null)
                    rdfns = root.Name.Namespace;

                XElement taxonrdf = root.Element(rdfns + "Description");
                _LSIDResult = new LSIDResult();
				if(taxonrdf.Element(dwcNS+"genus") != null && taxonrdf.Element(dwcNS + "specificEpithet") != null)
				{
					_LSIDResult.NameComplete = taxonrdf.Element(dwcNS + "genus").Value + " " +
						taxonrdf.Element(dwcNS + "specificEpithet").Value;
				}
				else
				{
					_LSIDResult.NameComplete = taxonrdf.Element(dwcNS + "scientificName").Value;
				}
                _LSIDResult.RankString = taxonrdf.Element(dwcNS + "taxonRank").Value;

                LastLSIDevent = new LSIDResolveCompletedEventArgs();
                LastLSIDevent.Error = false;
                LastLSIDevent.Resolved = true;
                LastLSIDevent.LSIDAnswer = this._LSIDResult;
                if (LSIDResolveCompleted != null)
                {
                    LSIDResolveCompleted(this, LastLSIDevent);
                }
            }
            catch (Exception ex)
            {
                LastLSIDevent = new LSIDResolveCompletedEventArgs();
                LastLSIDevent.Error = true;
                LastLSIDevent.ErrorMsg = ex.Message;
                if (LSIDResolveCompleted != null)
                {
                    LSIDResolveCompleted(this, LastLSIDevent);
                }
            }
        }

        private void ParseLSIDMetadataNameAnswer(string XMLData)
        {
            try
            {
                XMLData = XMLUtils.EliminarXmlCharsInvalidos(XMLData);
                XElement root = XElement.Parse(XMLData);
                XNamespace tnns = root.GetNamespaceOfPrefix("tn");
                if (tnns == null)
                    tnns = root.Name.Namespace;

                XElement taxonInfo = root.Element(tnns+"TaxonName");
                _LSIDResult = new LSIDResult();
                _LSIDResult.NameComplete = taxonInfo.Element(tnns + "nameComplete").Value;
                _LSIDResult.RankString = taxonInfo.Element(tnns + "rankString").Value;

                LastLSIDevent = new LSIDResolveCompletedEventArgs();
                LastLSIDevent.Error = false;
                LastLSIDevent.Resolved = true;
                LastLSIDevent.LSIDAnswer = this._LSIDResult;
                if (LSIDResolveCompleted != null)
                {
                    LSIDResolveCompleted(this, LastLSIDevent);
                }
            }
            catch (Exception ex)
            {
                LastLSIDevent = new LSIDResolveCompletedEventArgs();
                LastLSIDevent.Error = true;
                LastLSIDevent.ErrorMsg = ex.Message;
                if (LSIDResolveCompleted != null)
                {
                    LSIDResolveCompleted(this, LastLSIDevent);
                }
            }
        }
        #endregion

        #region Subclases

        public class LSIDService
        {
            public string ServiceName;
            public List<LSIDPort> Ports;

            public LSIDService()
            {
                Ports = new List<LSIDPort>();
            }
        }

        public class LSIDPort
        {
            public string PortName;
            public string AddressLocation;
            public string Binding;
        }

        /// <summary>
        /// Class that holds LSID resolving results for further reference
        /// </summary>
        public class LSIDResult
        {
            private string _RankString;
            public string RankString
            {
                get
                {
                    return _RankString;
                }
                set
                {
                    _RankString = value.ToLower();
                }
            }

            private string _NameComplete;
            public string NameComplete
            {
                get
                {
                    return Taxonomia.SetFirstUpper(_NameComplete);
                }
                set
                {
                    _NameComplete = value;
                }
            }

            public TaxonomyLevel TaxonomicLevel
            {
                get
                {
                    if (RankString.StartsWith("sp"))
                        return TaxonomyLevel.Species;
                    else if (RankString.StartsWith("ge"))
                        return TaxonomyLevel.Genus;
                    else if (RankString.StartsWith("cl"))
                        return TaxonomyLevel.Class;
                    else if (RankString.StartsWith("or"))
                        return TaxonomyLevel.Order;
                    else if (RankString.StartsWith("fa"))
                        return TaxonomyLevel.Family;
                    else
                        return TaxonomyLevel.Class;
                }
            }
        }

        #endregion
    }

    public class LSIDResolveCompletedEventArgs
    {
        public LSIDStruct.LSIDResult LSIDAnswer;
        public bool Cancelled = false;
        public bool Error = false;
        public string ErrorMsg = "";
        public bool Resolved = false;
    }
}
