/*
 * Exposes a COM-visible object that forwards each call to a session-based WCF service channel and
 * turns failures into COMException for COM clients. Set_Appserver stores the server and service
 * names and builds the channel. ProgramLogin stores its input data. Both must run before
 * InicializaServer can rebuild the session by replaying them. On a CommunicationException, most of
 * the AS_ provider calls and EjecutarSQL reconnect this way and send the call once more. The other
 * operations report transport failures and timeouts as COMException, most of them with the
 * inactivity message.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using Midas;
using KNmImcheBD.ServiceReference;
using KactusDiscovery;

namespace KNmImcheBD
{
    /// <summary>
    /// COM contract for the non-provider operations; array arguments are typed object at this
    /// boundary and the class casts them to object[] before forwarding.
    /// </summary>
    [Guid("564AB3D1-878D-4B2C-9562-FDBFFEF77061")]
    [ComVisible(true)]
    public interface IKNmImche
    {
        void Set_Appserver(string servidor, string servicio);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }

    /// <summary>
    /// AutoDual makes the class members reachable by COM clients through both dispatch and
    /// early-bound calls, alongside the provider interface from Midas.
    /// </summary>
    [Guid("0F188621-638A-40B3-AD5F-13DF085EA28E")]
    [ProgId("KNmImcheBD.KNmImche")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class KNmImche : IKNmImche, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Current service channel; it is null until Set_Appserver runs and is replaced on every
        /// reconnect, so nothing should keep a reference to an older instance.
        /// </summary>
        IAppServerWcf com;
        /// <summary>
        /// Appended to the exception type name when a transport failure or timeout is reported to
        /// the COM client.
        /// </summary>
        private string MensajeInactividad="El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        public KNmImche()
        {
        }

        /// <summary>
        /// Login input saved by ProgramLogin so InicializaServer can replay it on a new channel;
        /// the two fields after it only receive the replayed login's outputs.
        /// </summary>
        object g_data_in;
        object g_data_out;
        string g_Txterror;
        /// <summary>
        /// Server and service names saved by Set_Appserver and reused by every reconnect.
        /// </summary>
        string g_servidor;
        string g_servicio;

        /// <summary>
        /// Rebuilds the channel from the saved names and logs in again with the saved data. A login
        /// result of 1 raises the server's error text, so the caller's retry is never sent.
        /// ProgramLogin returns 0 on a transport failure or timeout, so in that case this method
        /// does not throw and the retry goes ahead on the new channel.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_servidor, g_servicio);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new System.Runtime.InteropServices.COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Stores the names first so that a later reconnect uses the same endpoint.
        /// </summary>
        public void Set_Appserver(string servidor, string servicio)
        {
            g_servidor = servidor;
            g_servicio = servicio;
            // The channel being replaced is often faulted after a transport failure, so it is
            // aborted and not closed.
            if (com != null)
                ((IClientChannel)com).Abort();
            com = new ServiceWrapper<IAppServerWcf>(servidor, servicio).Channel;
        }
        #region IAppServer Members

        /// <summary>
        /// Sends a delta to the named provider. A null result is returned as DBNull.Value, so the
        /// COM caller gets a Null variant and not a null reference. The stopwatch starts before the
        /// first attempt, so the timeout branch measures how long that attempt took.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object result;
            System.Diagnostics.Stopwatch reloj = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return result;
                }
            }
            catch (FaultException excep){
                // A service fault is reported with its message alone, without the exception type
                // name.
                throw new COMException(excep.Message);
            }
            catch (CommunicationException)
            {
                // Only one retry is made. An exception from this second call is not caught by the
                // later catch clauses, so it leaves the method unwrapped.
                InicializaServer();
                object returndata = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (returndata == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return returndata;
                }
            }
            catch (TimeoutException e)
            {
                // After a real timeout the server may have applied the delta already, so it is not
                // sent again. Mono reports a dropped connection as a timeout that comes at once;
                // that one is retried like a transport failure.
                if (reloj.Elapsed >= ((IContextChannel)com).OperationTimeout)
                {
                    throw new COMException(e.GetType().FullName + MensajeInactividad);
                }
                InicializaServer();
                object returndata = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (returndata == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return returndata;
                }
            }
            catch (System.Exception e)
            {
                // Any other failure is reported as the exception type name followed directly by
                // its message.
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }

        }

        /// <summary>
        /// Normalizes the COM arguments before the call. A null CommandText becomes "". A DBNull
        /// Params becomes "" and is then wrapped, giving {""}. A scalar such as 5 becomes {5}, and
        /// an object[] is passed as it is.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
            {
                CommandText = "";
            }
            if (Params is System.DBNull)
            {
                Params = "";
            }


            object[] param;
            if ((Params is object[]) && (!(Params is System.DBNull)))
            {
                param = (object[])Params;
            }
            else
            {
                param = new object[1];
                param[0] = Params;
            }

            object result;

            try
            {
                result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref param, ref OwnerData);
                // After a successful call the caller's Params is set to "", so any parameter array
                // the server returns through param is not passed back.
                Params = "";
                return result;
            }
            catch (FaultException excep){
                throw new COMException(excep.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref param, ref OwnerData);
                Params = "";
                return result;
            }
            catch (TimeoutException)
            {
                // Here any timeout, however long, leads to a reconnect and a resend; no
                // elapsed-time check is made.
                InicializaServer();
                result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref param, ref OwnerData);
                Params = "";
                return result;
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Data must be DBNull, which is sent as {""}, or an object[]. The cast runs outside the
        /// try, so any other value raises InvalidCastException to the caller unwrapped.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] param;
            if (!(Data is System.DBNull))
            {
                param = (object[])Data;
            }
            else
            {
                param = new object[1];
                param[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, param);
            }
            catch (FaultException excep){
                throw new COMException(excep.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, param);
            }
            catch (TimeoutException e)
            {
                // Timeouts are not retried here; only transport failures reconnect.
                throw new COMException(e.GetType().FullName + MensajeInactividad);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Asks the service for its provider names, with the same reconnect-once rule on a
        /// transport failure.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException excep){
                throw new COMException(excep.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + MensajeInactividad);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }

        }

        /// <summary>
        /// Fetches a provider's parameters. OwnerData travels both ways, so the retried call sends
        /// whatever value the failed attempt left in it.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException excep){
                throw new COMException(excep.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + MensajeInactividad);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Forwards a row request unchanged, with one reconnect on a transport failure.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException excep){
                throw new COMException(excep.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + MensajeInactividad);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Executes a provider command. A transport failure is reported with its message and causes
        /// no reconnect, so this call sends the command at most once.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException excep){
                throw new COMException(excep.Message);
            }
            catch (CommunicationException excep){
                throw new COMException(excep.Message);

            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + MensajeInactividad);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        #endregion

        #region IKNmImche Members

        /// <summary>
        /// Logs in on the current channel. The input is saved before the call, so InicializaServer
        /// replays it even if this login fails. Transport failures and timeouts do not throw: the
        /// method returns 0 with p_data_out set to a boxed 0 and p_txtError set to the exception
        /// message.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] pDataOUT = null;

                // The cast sits inside the try, so a non-array argument becomes a COMException
                // carrying only the cast error's message.
                int result = com.ProgramLogin((object[])p_data_in, out pDataOUT, out p_txtError);
                p_data_out = pDataOUT;
                return result;
            }
            catch (FaultException excep){
                throw new COMException(excep.Message);
            }
            catch (CommunicationException excep)
            {
                p_data_out = 0;
                p_txtError = excep.Message;
                return 0;
            }
            catch (TimeoutException t)
            {
                p_data_out = 0;
                p_txtError = t.Message;
                return 0;

            }
            catch (System.Exception Excepcion)
            {
                throw new System.Runtime.InteropServices.COMException(Excepcion.Message);
            }

        }

        /// <summary>
        /// Runs the general-purpose service operation. DBNull input is sent as {""}; any other
        /// value must be an object[].
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] objMatriz;

            if (pDataIN is DBNull)
            {
                objMatriz = new object[1];
                objMatriz[0] = "";
            }
            else
            {
                objMatriz = (object[])pDataIN;
            }
            try
            {
                object[] pDataOUT_out;
                int rResult = com.Generic(objMatriz, out pDataOUT_out);
                pDataOUT = pDataOUT_out;
                return rResult;
            }
            catch (FaultException excep){
                throw new COMException(excep.Message);
            }
            catch (CommunicationException e)
            {
                // Transport failures are reported with the inactivity message and are not retried.
                throw new COMException(e.GetType().FullName + MensajeInactividad);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + MensajeInactividad);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }


        }

        /// <summary>
        /// Returns the service's current date and time; it has no retry path.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException excep){
                throw new COMException(excep.Message);
            }
            catch (CommunicationException e)
            {
                // These operations separate the type name from the text with two spaces, while the
                // provider calls join them with none.
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Sends the program code to the service; failures are reported only and never retried.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException excep){
                throw new COMException(excep.Message);
            }
            catch (CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Passes the program array and user values through and hands back the array the service
        /// returns; a non-array pArrPrograma fails the cast and comes back as a COMException.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua,string pStCodUsua, out object pDataOUT) 
        {
            try{
                object[] pDataOUT_out;
                com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out pDataOUT_out);
                pDataOUT = pDataOUT_out;
            }
            catch (FaultException excep){
                throw new COMException(excep.Message);
            }
            catch (CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Forwards the array and returns the service's integer result, with no reconnect on
        /// failure.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try{
                return com.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException excep){
                throw new COMException(excep.Message);
            }
            catch (CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Sends the array to the service, with no reconnect on failure.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try{
                com.AsignaEmpresa((object[])pDataIN);
            }
            catch (FaultException excep){
                throw new COMException(excep.Message);
            }
            catch (CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + MensajeInactividad);
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Runs a statement on the service and returns its result, output array and error text. The
        /// stopwatch times only the first attempt, for the check in the timeout branch.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            System.Diagnostics.Stopwatch reloj = System.Diagnostics.Stopwatch.StartNew();
            try{
                object[] pDataOUT_out;
                int result = com.EjecutarSQL((object[])pDataIN, out pDataOUT_out, out pStError);
                pDataOUT = pDataOUT_out;
                return result;
            }
            catch (FaultException excep){
                throw new COMException(excep.Message);
            }
            catch (CommunicationException)
            {
                // A transport failure reconnects and resends once; an exception from the resend
                // leaves the method unwrapped.
                InicializaServer();
                object[] pDataOUT_out;
                int result = com.EjecutarSQL((object[])pDataIN, out pDataOUT_out, out pStError);
                pDataOUT = pDataOUT_out;
                return result;
            }
            catch (TimeoutException e)
            {
                // After a real timeout the server may have run the statement already, so it is not
                // sent again; a timeout that comes at once is a dropped connection and is retried.
                if (reloj.Elapsed >= ((IContextChannel)com).OperationTimeout)
                {
                    throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + MensajeInactividad);
                }
                InicializaServer();
                object[] pDataOUT_out;
                int result = com.EjecutarSQL((object[])pDataIN, out pDataOUT_out, out pStError);
                pDataOUT = pDataOUT_out;
                return result;
            }
            catch (System.Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        private void OnChannelFaulted(Object sender, EventArgs e)
        {
        }


        /// <summary>
        /// A WCF channel in the Faulted state cannot be closed, so it is aborted; any other state
        /// gets an orderly Close. The field is left set after disposal.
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

        #endregion
    }
}
