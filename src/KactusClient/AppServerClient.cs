/*
 * Exposes a COM-visible client that forwards Midas-style data-provider calls and a set of extra
 * operations to a remote WCF service over one IKactusService channel. A caller first runs
 * Set_Appserver to build the channel and then ProgramLogin to sign in. Both store their arguments
 * in fields, so InicializaServer can later rebuild the channel and repeat the same login. Each
 * method turns COM variants such as DBNull or boxed arrays into the typed arrays the contract
 * expects, makes the call, and reports failures as COMException. Some methods react to a lost
 * connection or timeout by reconnecting and calling once more; others report the inactivity
 * message instead.
 */
using System;
using KactusClient.ServiceReference;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KactusDiscovery;

namespace KactusClient
{
    #region Interfaces


    /// <summary>
    /// The fixed Guid identifies this interface to COM clients, so it must not change once clients
    /// are registered against it.
    /// </summary>
    [ComVisible(true), Guid("C9ABBDBA-5669-4EAA-87D9-218A32A12921")]
    public interface IAppServerFacade
    {
        /// <summary>
        /// Must run before any other member, because it creates the channel that every other call
        /// uses.
        /// </summary>
        void Set_Appserver(string pStServidor, string pStServicio);
        /// <summary>
        /// Returns 1 for a failed login, with the reason in p_txtError; InicializaServer depends on
        /// that convention.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);

    }

    #endregion
    
    /// <summary>
    /// The Guid and ProgId let COM clients create the class by name, and AutoDual publishes its
    /// public members for both early- and late-bound callers.
    /// </summary>
    [
    Guid("411F12AD-E5CD-41EB-B264-245660045E76"), 
    ProgId("KNmIcqadBD.KNmIcqad"), 
    ClassInterface(ClassInterfaceType.AutoDual), 
    ComVisible(true)
    ]

    public class AppServerClient: IAppServerFacade, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Appended after the exception type name when a call fails on a communication error or
        /// timeout and no retry is made.
        /// </summary>
        string MensajeInactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Stays null until Set_Appserver runs. Any call made before that throws
        /// NullReferenceException, which the generic catch blocks wrap in COMException.
        /// </summary>
        ServiceReference.IKactusService com;

        /// <summary>
        /// Holds the last login input so InicializaServer can repeat the login after a reconnect.
        /// g_data_out and g_Txterror only receive the outputs of that repeated login.
        /// </summary>
        private object g_data_in;
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Server and service names saved by Set_Appserver, so a reconnect builds its channel from
        /// the same endpoint.
        /// </summary>
        private string g_servidor;
        private string g_servicio;

        /// <summary>
        /// COM activation needs a public parameterless constructor; the object has no channel until
        /// Set_Appserver runs.
        /// </summary>
        public AppServerClient()
        {
        }


        /// <summary>
        /// Requires that Set_Appserver and ProgramLogin have already run, because it reuses their
        /// saved arguments. ProgramLogin turns connection failures into a return of 1, so a failed
        /// reconnect surfaces here as COMException carrying the server or transport message.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_servidor, g_servicio);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
                throw new System.Runtime.InteropServices.COMException(g_Txterror);
        }

        //++++++++++ Metodos de Midas.IAppServer ++++++++++++

        #region Metodos de Midas.IAppServer

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // FaultException is a subclass of CommunicationException, so its catch must stay
            // first. That way a server-side fault passes its message straight through and does not
            // trigger a reconnect.
            try
            {
                var resultado = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, so the COM caller receives a null
                // variant rather than an empty one.
                if (resultado == null)
                    return System.DBNull.Value;
                else
                    return resultado;
            }
            catch (FaultException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.Message);
            }
            catch (CommunicationException)
            {
                // The retry runs inside the catch block, so if the second attempt fails, its
                // exception reaches the caller without being wrapped.
                InicializaServer();
                var resultado = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (resultado == null)
                    return System.DBNull.Value;
                else
                    return resultado;
            }
            catch (TimeoutException)
            {
                // TimeoutException does not derive from CommunicationException, so it needs its
                // own catch to get the same reconnect-and-retry handling.
                InicializaServer();
                var resultado = this.com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (resultado == null)
                    return System.DBNull.Value;
                else
                    return resultado;
            }
            catch (System.Exception Ex)
            {
                // The type name is joined to the message with no separator, for example
                // "System.InvalidCastException" followed directly by the text.
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + Ex.Message);
            }
        }
   
        /// <summary>
        /// Turns the COM Params variant into the object[] the contract needs before calling, and
        /// retries once after reconnecting on a connection error or timeout.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
                CommandText = "";

            // DBNull becomes an empty string, which the else branch then wraps. For example,
            // DBNull becomes [""], a boxed 5 becomes [5], and an array passes through unchanged.
            if (Params is System.DBNull)
                Params = "";

            object[] pParms;

            if (Params is object[] &&  (Params is System.DBNull) == false)
                pParms = (object[])Params;
            else
            {
                pParms = new object[1];
                pParms[0] = Params;
            }

            try
            {

                var resultado = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref pParms, ref OwnerData);
                // The caller always gets an empty string back in Params; any parameter values the
                // service returns in pParms are not copied back.
                Params = "";
                return resultado;
            }
            catch (FaultException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.Message);
            }

            catch (CommunicationException)
            {
                InicializaServer();
                var resultado = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref pParms, ref OwnerData);
                Params = "";
                return resultado;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                var resultado = this.com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref pParms, ref OwnerData);
                Params = "";
                return resultado;
            }
            catch (System.Exception Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + Ex.Message);
            }

        }     
    
        /// <summary>
        /// Any value other than DBNull must already be an object[]. The cast sits outside the try,
        /// so a mismatch throws InvalidCastException directly rather than COMException.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] pData;
            if (!(Data is System.DBNull))
                pData = (object[])Data;
            else
            {
                pData = new object[1];
                pData[0] = "";
            }
            try
            {
                return this.com.AS_DataRequest(ProviderName, pData);
            }
            catch (FaultException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return this.com.AS_DataRequest(ProviderName, pData);
            }
            catch (TimeoutException Ex)
            {
                // Unlike AS_ApplyUpdates and AS_GetRecords, a timeout here is not retried; it is
                // reported with the inactivity message.
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + MensajeInactividad);
            }
            catch (System.Exception Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + Ex.Message);
            }

        }
   
        /// <summary>
        /// A connection error triggers one reconnect and retry, while a timeout is reported with
        /// the inactivity message.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return this.com.AS_GetProviderNames();
            }
            catch (FaultException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.Message);
            }

            catch (CommunicationException)
            {
                InicializaServer();
                return this.com.AS_GetProviderNames();
            }
            catch (TimeoutException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + MensajeInactividad);
            }
            catch (System.Exception Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + Ex.Message);
            }

        }

        
        /// <summary>
        /// OwnerData passes by reference to the service and back to the caller, and the retry sends
        /// the same reference.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return this.com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return this.com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + MensajeInactividad);
            }
            catch (System.Exception Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + Ex.Message);
            }

        }
 
        /// <summary>
        /// Follows the same pattern as AS_GetParams: retry on a connection error, inactivity
        /// message on a timeout.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return this.com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return this.com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + MensajeInactividad);
            }
            catch (System.Exception Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + Ex.Message);
            }

        }
 
        /// <summary>
        /// No reconnect is attempted here; a connection error is reported with only its own
        /// message, with no type name.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                this.com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.Message);
            }
            catch (CommunicationException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.Message);
            }
            catch (TimeoutException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + MensajeInactividad);
            }
            catch (System.Exception Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + Ex.Message);
            }

        }
 
        #endregion

        /// <summary>
        /// Stores the endpoint for later reconnects and takes the Channel property of a
        /// KactusDiscovery.ServiceWrapper built from the two values. Each call replaces the
        /// previous channel reference.
        /// </summary>
        public void Set_Appserver(string pStServidor, string pStServicio)
        {
            g_servidor = pStServidor;
            g_servicio = pStServicio;
            com = new KactusDiscovery.ServiceWrapper<IKactusService>(pStServidor, pStServicio).Channel;

        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Close on a faulted WCF channel throws, so a faulted channel is aborted instead and any
        /// other channel is closed normally.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                    ((IClientChannel)com).Abort();
                else
                    ((IClientChannel)com).Close();
            }
        }

        #region Metodo fuera de Midas Comunes a cada uno

    
        /// <summary>
        /// Records the input before calling so InicializaServer can replay the same login later.
        /// The input must be an object[], or the cast throws and is wrapped as COMException.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] lIsoCmdIn = (object[])p_data_in;
                object[] lIsoCmdOut;
                int returnCmd = com.ProgramLogin(lIsoCmdIn, out lIsoCmdOut, out p_txtError);
                p_data_out = lIsoCmdOut;
                return returnCmd;
            }
            
            catch (FaultException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.Message);
            }
            catch (CommunicationException Ex)
            {
                // Connection errors and timeouts are returned, not thrown: the code is 1, the
                // output is a boxed 0, and the error text is the exception message.
                p_data_out = 0;
                p_txtError = Ex.Message;
                return 1;
            }
            catch (TimeoutException Ex)
            {
                p_data_out = 0;
                p_txtError = Ex.Message;
                return 1;
            }
            catch (System.Exception Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.Message);
            }
        }

        /// <summary>
        /// A DBNull input becomes [""]; any other value must be an object[], checked outside the
        /// try block.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] pDataIn;
            if (pDataIN is DBNull)
            {
                pDataIn = new object[1];
                pDataIn[0] = "";
            }
            else
                pDataIn = (object[])pDataIN;                

            try
            {
                object[] lIsoCmdOut;
                int lIsoCmdResult = com.Generic(pDataIn, out lIsoCmdOut);
                pDataOUT = lIsoCmdOut;
                return lIsoCmdResult;
            }

            catch (FaultException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.Message);
            }
            catch (CommunicationException Ex)
            {
                // Here connection errors are not retried; both they and timeouts give the type
                // name followed by the inactivity message.
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + MensajeInactividad);
            }
            catch (TimeoutException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + MensajeInactividad);
            }
            catch (System.Exception Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + Ex.Message);
            }

        }

        /// <summary>
        /// Neither connection errors nor timeouts are retried; these messages put two spaces
        /// between the type name and the text.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return this.com.BuscarFechaServidor();
            }
            catch (FaultException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.Message);
            }
            catch (CommunicationException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (System.Exception Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + "  " + Ex.Message);
            }
        }

        /// <summary>
        /// Fails the same way as BuscarFechaServidor: no retry, and the COM error uses the
        /// two-space format.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
            this.com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.Message);
            }
            catch (CommunicationException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (System.Exception Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + "  " + Ex.Message);
            }
        }


        /// <summary>
        /// The program array is cast inside the try, so a value of the wrong type reaches the
        /// caller as COMException naming InvalidCastException.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] pAuxData = (object[])pArrPrograma;
                object[] lIsoCmdOut;

                com.BuscarPathProgramaArreglo(pAuxData, pStParams, pStTipUsua, pStCodUsua, out lIsoCmdOut);
                pDataOUT = lIsoCmdOut;
            }
            catch (FaultException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.Message);
            }
            catch (CommunicationException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (System.Exception Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + "  " + Ex.Message);
            }
        }
 
        /// <summary>
        /// Returns the service's integer result unchanged, with no reconnect on failure.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] lIsoCmdIn = (object[])pDataIN;

                return com.GenerarRMT(lIsoCmdIn);
            }
            catch (FaultException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.Message);
            }
            catch (CommunicationException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (System.Exception Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + "  " + Ex.Message);
            }
        }

        /// <summary>
        /// Sends the input array and returns nothing; errors are mapped as in GenerarRMT.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] lIsoCmdIn = (object[])pDataIN;

                com.AsignaEmpresa(lIsoCmdIn);
            }
            catch (FaultException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.Message);
            }
            catch (CommunicationException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (System.Exception Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + "  " + Ex.Message);
            }
        }

        /// <summary>
        /// After a connection error or timeout, it reconnects and repeats the call once with the
        /// same input, which is cast again because the try-block locals are not in scope inside the
        /// catch.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] lIsoCmdIn = (object[])pDataIN;
                object[] lIsoCmdOut;

                int returnCmd = com.EjecutarSQL(lIsoCmdIn, out lIsoCmdOut, out pStError);
                pDataOUT = lIsoCmdOut;
                return returnCmd;
            }
            catch (FaultException Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object[] lIsoCmdIn = (object[])pDataIN;
                object[] lIsoCmdOut;

                int returnCmd = com.EjecutarSQL(lIsoCmdIn, out lIsoCmdOut, out pStError);
                pDataOUT = lIsoCmdOut;
                return returnCmd;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object[] lIsoCmdIn = (object[])pDataIN;
                object[] lIsoCmdOut;

                int returnCmd = com.EjecutarSQL(lIsoCmdIn, out lIsoCmdOut, out pStError);
                pDataOUT = lIsoCmdOut;
                return returnCmd;
            }
            catch (System.Exception Ex)
            {
                throw new System.Runtime.InteropServices.COMException(Ex.GetType().FullName + "  " + Ex.Message);
            }
        }
        #endregion
    }
}
