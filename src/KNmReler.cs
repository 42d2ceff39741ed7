/*
 * Exposes a service client to COM callers. Most public methods forward their arguments to a WCF
 * session channel held in com and turn service faults and other exceptions into COMException.
 * Set_Appserver must run first because it builds the channel. ProgramLogin should run next,
 * because InicializaServer replays both with their stored arguments to rebuild the session.
 * Several methods call InicializaServer after a CommunicationException, and a few also after a
 * TimeoutException, then retry once; the rest only report the failure. COM payloads arrive as
 * object and are cast to object arrays, and some calls send DBNull as a one-element array holding
 * an empty string.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace KNmRelerBD
{
    /// <summary>
    /// AutoDual exposes the public members to COM through both early-bound and late-bound dispatch.
    /// The ProgId lets late-bound clients create the class by name, and the fixed Guid keeps the
    /// class ID stable.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("BAE0BF32-47D5-4F0C-A9EC-769634730632")]
    [ProgId("KNmRelerBD.KNmReler")]
    public class KNmReler : IKNmReler, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Proxy for the session channel. It is null until Set_Appserver runs and is replaced by
        /// each later Set_Appserver call, including those made by InicializaServer. Calling a
        /// forwarding method before that ends in a COMException built from a
        /// NullReferenceException.
        /// </summary>
        private ServiceReference.IKNmRelerWCF com;
        /// <summary>
        /// Fixed text that follows the exception type name when a communication failure or timeout
        /// is reported instead of retried.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Last login payload, saved by ProgramLogin so that InicializaServer can repeat the login
        /// with it.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// These receive the output and error text of a replayed login. Only g_Txterror is read
        /// afterwards, as the message of the COMException thrown on a refused login.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Server and port from the last Set_Appserver call, which InicializaServer replays.
        /// </summary>
        private string g_servidor;
        private string g_puerto;

        /// <summary>
        /// Forwards an update delta and retries once after both communication failures and
        /// timeouts, rebuilding the session first. A null result is returned as DBNull.Value, which
        /// COM interop marshals as a Null variant rather than an Empty one.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object result_val;

            try
            {
                result_val = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (result_val == null)
                    return DBNull.Value;
                else
                    return result_val;
            }
            catch (FaultException fEx)
            {
                // FaultException derives from CommunicationException, so it must be caught first.
                // Faults raised by the service are reported with their message and never trigger a
                // reconnect.
                throw new System.Runtime.InteropServices.COMException(fEx.Message);
            }
            catch (CommunicationException cEx)
            {
                // InicializaServer replaces com, so the repeated call goes over the new channel.
                // The retry sits outside the try, so an exception from it is not converted by the
                // catch clauses here.
                InicializaServer();
                result_val = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (result_val == null)
                    return DBNull.Value;
                else
                    return result_val;
            }
            catch (TimeoutException timeEx)
            {
                // Timeouts are retried the same way here, unlike the methods that report them with
                // Message.
                InicializaServer();
                result_val = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (result_val == null)
                    return DBNull.Value;
                else
                    return result_val;
            }
            catch (Exception ex)
            {
                // Any other exception is reported as its full type name joined directly to its
                // message, with no separator between them.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }


        /// <summary>
        /// Normalizes the COM arguments before forwarding, because the contract needs a string
        /// command and an object array of parameters.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null command is sent as an empty string.
            if (CommandText == null)
                CommandText = "";

            // A DBNull parameter becomes an empty string, which the branch below wraps, so the
            // service receives a one-element array holding "".
            if (Params is DBNull)
                Params = "";

            object[] _temp_params;
            // An array is passed through unchanged, and any other single value is wrapped: Params
            // = 7 is sent as { 7 }.
            if ((Params is object[]) && (!(Params is DBNull)))
            {
                _temp_params = (object[])Params;
            }
            else
            {
                _temp_params = new object[1];
                _temp_params[0] = Params;
            }

            object result_val;

            try
            {
                result_val = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref _temp_params, ref OwnerData);
                // After a successful call the caller's Params becomes an empty string, so whatever
                // the service wrote back into _temp_params does not reach COM.
                Params = "";
                return result_val;

            }
            catch (FaultException fEx)
            {
                throw new System.Runtime.InteropServices.COMException(fEx.Message);
            }
            catch (CommunicationException cEx)
            {
                InicializaServer();
                // The retry after reconnecting reuses the already normalized arguments.
                result_val = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref _temp_params, ref OwnerData);
                Params = "";
                return result_val;
            }
            catch (TimeoutException timeEx)
            {
                InicializaServer();
                result_val = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref _temp_params, ref OwnerData);
                Params = "";
                return result_val;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Forwards a data request. It retries after a communication failure but reports a timeout
        /// with Message instead of retrying.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] _temp_params;
            // The cast runs before the try, so a Data value that is neither an array nor DBNull
            // throws InvalidCastException straight to the caller. DBNull is sent as { "" }.
            if (!(Data is DBNull))
                _temp_params = (object[])Data;
            else
            {
                _temp_params = new object[1];
                _temp_params[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, _temp_params);
            }
            catch (FaultException fEx)
            {
                throw new System.Runtime.InteropServices.COMException(fEx.Message);
            }
            catch (CommunicationException cEx)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, _temp_params);
            }
            catch (TimeoutException timeEx)
            {
                // The message here is the exception type name followed directly by Message.
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Follows the AS_DataRequest pattern: one reconnect and retry on a communication failure,
        /// and a COMException on a timeout.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException fEx)
            {
                throw new System.Runtime.InteropServices.COMException(fEx.Message);
            }
            catch (CommunicationException cEx)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Passes OwnerData through by reference in both directions. Error handling matches
        /// AS_GetProviderNames.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException fEx)
            {
                throw new System.Runtime.InteropServices.COMException(fEx.Message);
            }
            catch (CommunicationException cEx)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Forwards a row request with the same single reconnect and retry on communication
        /// failure. A timeout is reported, not retried.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException fEx)
            {
                throw new System.Runtime.InteropServices.COMException(fEx.Message);
            }
            catch (CommunicationException cEx)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Forwards a command with no retry at all. A communication failure is reported with its
        /// own message, and only a timeout uses Message.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException fEx)
            {
                throw new System.Runtime.InteropServices.COMException(fEx.Message);
            }
            catch (CommunicationException cEx)
            {
                throw new System.Runtime.InteropServices.COMException(cEx.Message);
            }
            catch (TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }


        /// <summary>
        /// This needs both Set_Appserver and ProgramLogin to have run earlier, because it replays
        /// their stored arguments. A login result of 1, a refusal or a dropped login, is treated as
        /// failure and reported with its error text. A result of 0 lets the retry proceed.
        /// </summary>
        private void InicializaServer()
        {
            // Set_Appserver aborts the current channel and stores a new one in com. It also writes
            // the same server and port back into g_servidor and g_puerto.
            Set_Appserver(g_servidor, g_puerto);
            // Any result other than 1 lets the caller's retry proceed. ProgramLogin turns
            // communication failures and timeouts into 1, so a failed reconnect ends here as a
            // COMException carrying that exception's message.
            if(ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
                throw new System.Runtime.InteropServices.COMException(g_Txterror);
        }

        private void OnChannelFaulted(object sender, EventArgs e) { }

        public void Set_Appserver(string pStServidor, string pStPuerto)
        {
            // These are stored before the channel is built, so InicializaServer can rebuild the
            // channel with the same endpoint later.
            g_servidor = pStServidor;
            g_puerto = pStPuerto;

            // Builds a new session channel for the given server and port. Any previous channel in
            // the field is aborted and replaced.
            if (com != null)
                ((IClientChannel)com).Abort();
            // The proxy must also implement IClientChannel, since both the Abort above and Dispose
            // cast it to that interface.
            com = new KactusDiscovery.ServiceWrapper<ServiceReference.IKNmRelerWCF>(pStServidor, pStPuerto).Channel;

        }

        /// <summary>
        /// The payload is stored before the cast so InicializaServer can replay it. It must be an
        /// object array. On a communication failure or timeout this returns 1, as a failed login, with
        /// the exception text in p_txtError instead of throwing.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // The payload is saved before the cast, so even a payload that fails the cast
                // becomes the one InicializaServer replays.
                g_data_in = p_data_in;
                object[] data_in = (object[])p_data_in;
                object[] data_out;
                // The array from the channel is handed back as object so COM receives it as a
                // variant.
                int result_val = com.ProgramLogin(data_in, out data_out, out p_txtError);
                p_data_out = data_out;
                return result_val;
            }
            catch (FaultException fEx)
            {
                // A service fault is thrown rather than returned as 1. During a replayed login it
                // therefore leaves InicializaServer as this exception and stops the caller's
                // retry.
                throw new System.Runtime.InteropServices.COMException(fEx.Message);
            }
            catch (CommunicationException cEx)
            {
                // On this path and the timeout path the output is the boxed integer 0, not an
                // array.
                p_data_out = 0;
                p_txtError = cEx.Message;
                return 1;
            }
            catch (TimeoutException timeEx)
            {
                p_data_out = 0;
                p_txtError = timeEx.Message;
                return 1;
            }
            catch (Exception ex)
            {
                // Other failures lose their type name here and keep only the message. This
                // includes the InvalidCastException from a non-array payload.
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }

        }

        /// <summary>
        /// Forwards a generic request with no retry. DBNull input is sent as { "" }.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] data_in;
            if (pDataIN is System.DBNull)
            {
                data_in = new object[1];
                data_in[0] = "";
            }
            else
            {
                // The cast sits outside the try, so a non-array input throws InvalidCastException
                // without conversion.
                data_in = (object[])pDataIN;
            }
            try
            {
                object[] _pDataOUT;
                int result_val = com.Generic(data_in, out _pDataOUT);
                pDataOUT = _pDataOUT;
                return result_val;
            }
            catch (FaultException fEx)
            {
                throw new System.Runtime.InteropServices.COMException(fEx.Message);
            }
            catch (CommunicationException cEx)
            {
                // Communication failures are reported as the type name joined directly to Message,
                // and no reconnect is tried.
                throw new System.Runtime.InteropServices.COMException(cEx.GetType().FullName + Message);
            }
            catch (TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's DateTime with no retry. This method and the ones after it put two
        /// spaces between the type name and the text, e.g. "System.TimeoutException  " followed by
        /// Message.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException fEx)
            {
                throw new System.Runtime.InteropServices.COMException(fEx.Message);
            }
            catch (CommunicationException cEx)
            {
                throw new System.Runtime.InteropServices.COMException(cEx.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Forwards the program code with no return value. Every failure becomes a COMException and
        /// no reconnect is attempted.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException fEx)
            {
                throw new System.Runtime.InteropServices.COMException(fEx.Message);
            }
            catch (CommunicationException cEx)
            {
                throw new System.Runtime.InteropServices.COMException(cEx.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// The cast is inside the try, so a non-array pArrPrograma surfaces as a COMException
        /// naming System.InvalidCastException.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] data_in = (object[])pArrPrograma;
                object[] _pDataOUT;
                com.BuscarPathProgramaArreglo(data_in, pStParams, pStTipUsua, pStCodUsua, out _pDataOUT);
                pDataOUT = _pDataOUT;
            }
            catch (FaultException fEx)
            {
                throw new System.Runtime.InteropServices.COMException(fEx.Message);
            }
            catch (CommunicationException cEx)
            {
                throw new System.Runtime.InteropServices.COMException(cEx.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's integer result unchanged. It has the same error reporting and no
        /// retry.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] data_in = (object[])pDataIN;
                return com.GenerarRMT(data_in);
            }
            catch (FaultException fEx)
            {
                throw new System.Runtime.InteropServices.COMException(fEx.Message);
            }
            catch (CommunicationException cEx)
            {
                throw new System.Runtime.InteropServices.COMException(cEx.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Forwards the payload as an object array with no result. Failures are reported the same
        /// way as in GenerarRMT.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] data_in = (object[])pDataIN;
                com.AsignaEmpresa(data_in);
            }
            catch (FaultException fEx)
            {
                throw new System.Runtime.InteropServices.COMException(fEx.Message);
            }
            catch (CommunicationException cEx)
            {
                throw new System.Runtime.InteropServices.COMException(cEx.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException timeEx)
            {
                throw new System.Runtime.InteropServices.COMException(timeEx.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Forwards request data and returns the service's result code, output array and error
        /// text. Like AS_ApplyUpdates, it reconnects and retries once after both communication
        /// failures and timeouts.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] data_in = (object[])pDataIN;
                object[] _pDataOUT;
                int result_val = com.EjecutarSQL(data_in, out _pDataOUT, out pStError);
                pDataOUT = _pDataOUT;
                return result_val;
            }
            catch (FaultException fEx)
            {
                throw new System.Runtime.InteropServices.COMException(fEx.Message);
            }
            catch (CommunicationException cEx)
            {
                InicializaServer();
                // The payload is cast again because data_in from the try block is out of scope
                // here. The retry runs outside any try, so its exceptions are not converted to
                // COMException.
                object[] data_in = (object[])pDataIN;
                object[] _pDataOUT;
                int result_val = com.EjecutarSQL(data_in, out _pDataOUT, out pStError);
                pDataOUT = _pDataOUT;
                return result_val;
            }
            catch (TimeoutException timeEx)
            {
                InicializaServer();
                object[] data_in = (object[])pDataIN;
                object[] _pDataOUT;
                int result_val = com.EjecutarSQL(data_in, out _pDataOUT, out pStError);
                pDataOUT = _pDataOUT;
                return result_val;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Closes the channel normally when it can. A faulted channel is aborted instead, because
        /// Close on a faulted WCF channel throws.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                IClientChannel channel = (IClientChannel)com;
                if (channel.State == CommunicationState.Faulted)
                    channel.Abort();
                else
                    channel.Close();
            }
        }
    }
}
