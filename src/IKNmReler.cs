/*
 * Declares the COM-visible set of calls that KNmReler implements and forwards to its service
 * channel. Payloads are typed object so COM variants pass through, and the class casts most of
 * them to object arrays.
 */
using System;
using System.Runtime.InteropServices;

namespace KNmRelerBD
{
    /// <summary>
    /// The fixed Guid sets the interface ID that COM clients bind to, so it must stay the same for
    /// existing clients.
    /// </summary>
    [ComVisible(true)]
    [Guid("7BA8E838-B642-4313-BAD5-4C7EE931EE50")]
    public interface IKNmReler
    {
        void Set_Appserver(string pStServidor, string pStPuerto);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma,
                                       string pStParams,
                                       string pStTipUsua,
                                       string pStCodUsua,
                                       out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
