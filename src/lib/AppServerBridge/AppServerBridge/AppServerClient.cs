/*
 * Exposes a WCF application-server service to COM clients: the COM-registered class forwards each
 * call to a channel of IAppServerService and turns WCF failures into COMException. Set_Appserver
 * must run first to build the channel, and ProgramLogin should follow, because it saves the login
 * input that InicializaServer replays to rebuild a broken connection. Several data methods catch
 * CommunicationException, reconnect through InicializaServer and call the service once more. Other
 * methods report communication problems as COMException without retrying. Dispose closes or aborts
 * the channel.
 */
using System;
using System.Runtime.InteropServices;
using KactusDiscovery;
using System.ServiceModel;
using AppServerBridge.ServiceReference;

namespace AppServerBridge
{
    /// <summary>
    /// Dual COM interface with a fixed Guid, so COM callers bind to these members. Changing order
    /// or signatures changes the COM contract those callers see.
    /// </summary>
    [ComVisible(true), Guid("9D8A2956-D2B4-4B94-B613-F20D54F1B497")]
    public interface IAppServerClient
    {
        void Set_Appserver(string pStServidor, string pStServicio);
        Int32 ProgramLogin(Object p_data_in, out Object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        Int32 EjecutarSQL(Object pDataIN, out Object pDataOUT, out string pStError);
    }

    /// <summary>
    /// AutoDual plus ProgId lets late-bound and early-bound COM clients create this class by name.
    /// Most members wrap their errors in COMException so COM callers receive a failed HRESULT with
    /// the message text.
    /// </summary>
    [Guid("7673A7A4-58E2-4AE5-AAC7-17E381142F88"), ProgId("KSlAdmcbBD.KSlAdmcb"), ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]

    public class AppServerClient : Midas.IAppServer, IAppServerClient, IDisposable
    {

        /// <summary>
        /// Proxy for the session-based service contract; it is null until Set_Appserver runs, and
        /// every forwarding method assumes it is set.
        /// </summary>
        IAppServerService com;
        /// <summary>
        /// Last login input, kept so InicializaServer can send the same login again on a new
        /// channel.
        /// </summary>
        object g_data_in;
        object g_data_out;
        string g_Txterror;
        /// <summary>
        /// Server and service passed to Set_Appserver, kept so a reconnect targets the same
        /// endpoint.
        /// </summary>
        string g_servidor;
        string g_servicio;
        /// <summary>
        /// Fixed inactivity text appended to the exception type name when a call times out or loses
        /// its connection.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        public AppServerClient() { }


        /// <summary>
        /// Rebuilds the channel and logs in again. The contract requires a session, so a new
        /// channel starts a fresh session and the login must be repeated on it. ProgramLogin
        /// returns 1 for communication and timeout failures, and that case is raised here as
        /// COMException with the login error text.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_servidor, g_servicio);
            int retorno = ProgramLogin(g_data_in, out g_data_out, out g_Txterror);
            if (retorno == 1)
            {
                throw new COMException(g_Txterror);
            }           
        }

        /// <summary>
        /// Each call replaces com with a new channel. Later reconnects reuse the stored values.
        /// </summary>
        public void Set_Appserver(string pStServidor, string pStServicio) 
        {
            g_servidor = pStServidor;
            g_servicio = pStServicio;
            com = new ServiceWrapper<IAppServerService>(pStServidor, pStServicio).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// On CommunicationException it reconnects and retries once. A timeout also reconnects, but
        /// the update is not resent and the caller gets the inactivity error.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object retorno = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, which COM interop marshals as a
                // VT_NULL variant rather than an empty one.
                if (retorno == null)
                {
                    return DBNull.Value;
                }
                return retorno;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                // The retry runs outside the try, so if it fails the WCF exception reaches the
                // caller unwrapped.
                InicializaServer();
                object retorno = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (retorno == null)
                {
                    return DBNull.Value;
                }
                return retorno;
            }
            catch (TimeoutException ex)
            {
                InicializaServer();
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Normalises COM inputs into the object-array form the contract needs. Both communication
        /// and timeout failures reconnect and retry once.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null CommandText becomes "" before it is sent.
            if (CommandText == null)
            {
                CommandText = "";
            }
            if (Params is DBNull)
            {
                Params = "";
            }
            object[] arrpar;

            // An object array passes through unchanged, and any other value is wrapped. For
            // example, Params = 5 becomes [5], and a DBNull that was already replaced by ""
            // becomes [""].
            if ((Params is object[]) && !(Params is DBNull))
                arrpar = (object[])Params;
            else
            {
                arrpar = new object[1];
                arrpar[0] = Params;
            }
            try
            {
                object retorno = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrpar, ref OwnerData);
                // The caller's Params is reset to "" after the call, so values the service returns
                // in arrpar are not handed back.
                Params = "";
                return retorno;

            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException )
            {
                InicializaServer();
                object retorno = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrpar, ref OwnerData);
                Params = "";
                return retorno;
            }
            catch (TimeoutException )
            {
                InicializaServer();
                object retorno = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrpar, ref OwnerData);
                Params = "";
                return retorno;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Data must be DBNull or an object array. The cast is made before the try, so any other
        /// type fails with InvalidCastException instead of COMException.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] arrpar;
            // A DBNull argument is sent as the one-element array [""].
            if (!(Data is DBNull))
                arrpar = (object[])Data;
            else
            {
                arrpar = new object[1];
                arrpar[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, arrpar);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, arrpar);
            }

            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Reconnects and retries once on CommunicationException. A timeout is reported with the
        /// inactivity message and no retry.
        /// </summary>
        public object AS_GetProviderNames()
        {

            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Same retry pattern as AS_GetProviderNames, with OwnerData passed by reference both ways.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {

            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException )
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Same retry pattern. Row is forwarded as is, without conversion to an array.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {

            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException )
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Nothing is retried here. Communication failures come back as COMException carrying only
        /// the WCF message.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {

            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }
       
        /// <summary>
        /// Returns the service's own code on success. On a communication failure or timeout it
        /// returns 1 with the error text instead of throwing, which is the value InicializaServer
        /// checks for.
        /// </summary>
        public Int32 ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // The input is saved before the cast and the call, so a later reconnect can replay
                // it even if this attempt fails.
                g_data_in = p_data_in;
                object[] arrData = (object[])p_data_in;
                object[] arrDataRes;
                     
                Int32 retorno = com.ProgramLogin(arrData, out arrDataRes, out p_txtError);
                           
                p_data_out = arrDataRes;
                return retorno;


            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException err)
            {
                    // p_data_out receives a boxed 0 rather than an array on these failure paths.
                    p_data_out = 0;
                    p_txtError =err.Message;
                    return 1;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 1;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        /// <summary>
        /// Uses the same DBNull-to-[""] substitution as AS_DataRequest. Connection problems are not
        /// retried and come back with the inactivity message.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] arrData;
            if (pDataIN is DBNull)
            {
                arrData = new object[1];
                arrData[0] = "";
            }
            else
                arrData = (object[])pDataIN;
          
            try
            {
               object[] arrDataRes;
                Int32 retorno = com.Generic(arrData, out arrDataRes);
              pDataOUT = arrDataRes;
              return retorno; 

            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);

            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// No retry. The message joins the exception type name and text with two spaces.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }

        }

        /// <summary>
        /// Forwards the program code unchanged. Failures are formatted as in BuscarFechaServidor.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);              
               
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);

            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// pArrPrograma must be an object array; otherwise the cast throws inside the try and is
        /// reported as COMException.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] pArrProgramaIN = (object[])pArrPrograma;
                object[] arrDataRes;
                com.BuscarPathProgramaArreglo(pArrProgramaIN, pStParams, pStTipUsua, pStCodUsua, out arrDataRes);
                pDataOUT = arrDataRes;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);

            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }


        /// <summary>
        /// The input is cast to an object array inside the try, and the service's integer result is
        /// returned unchanged.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {

            try
            {
                object[] arrData = (object[])pDataIN;
                return com.GenerarRMT(arrData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);

            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        /// <summary>
        /// Same conversion and error formatting as GenerarRMT, with no result returned.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {

            try
            {
                object[] arrData = (object[])pDataIN;
                com.AsignaEmpresa(arrData);
              
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Only a CommunicationException triggers a reconnect and a second attempt.
        /// </summary>
        public Int32 EjecutarSQL(Object pDataIN, out Object pDataOUT, out string pStError)
        {
            try
            {
                object[] arrData = (object[])pDataIN;
                object[] arrDataRes;

                int retorno = com.EjecutarSQL(arrData, out arrDataRes, out pStError);
                pDataOUT = arrDataRes;
                return retorno;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException )
            {
                // The input is cast again because the first arrData is scoped to the try block. A
                // failure of this second call is not wrapped.
                InicializaServer();
                object[] arrData = (object[])pDataIN;
                object[] arrDataRes;
                int retorno = com.EjecutarSQL(arrData, out arrDataRes, out pStError);
                pDataOUT = arrDataRes;
                return retorno;
            }
            catch (TimeoutException ex)
            {
                // The timed-out statement is not resent. The session is rebuilt so the next call
                // can proceed, and the caller is told to log in again.
                InicializaServer();
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        
        

        /// <summary>
        /// Proxies returned for a service contract implement IClientChannel, which makes this cast
        /// valid.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                IClientChannel channel = (IClientChannel)com;
                // Close on a faulted channel throws, so a faulted channel is aborted instead.
                if (channel.State == CommunicationState.Faulted)
                {
                    channel.Abort();
                }
                else
                {
                    channel.Close();
                }
            }
        }


    }
}
