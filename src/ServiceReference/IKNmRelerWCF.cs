using System;
using System.CodeDom.Compiler;
using System.ServiceModel;

namespace KNmRelerBD.ServiceReference
{
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(Namespace = "http://kactus", ConfigurationName = "ServiceReference.IKNmRelerWCF", SessionMode = SessionMode.Required)]
    public interface IKNmRelerWCF
    {
        [OperationContract(Action = "http://kactus/IKNmRelerWCF/AS_ApplyUpdates", ReplyAction = "http://kactus/IKNmRelerWCF/AS_ApplyUpdatesResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKNmRelerWCF/AS_GetRecords", ReplyAction = "http://kactus/IKNmRelerWCF/AS_GetRecordsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKNmRelerWCF/AS_DataRequest", ReplyAction = "http://kactus/IKNmRelerWCF/AS_DataRequestResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_DataRequest(string ProviderName, object[] Data);

        [OperationContract(Action = "http://kactus/IKNmRelerWCF/AS_GetProviderNames", ReplyAction = "http://kactus/IKNmRelerWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();

        [OperationContract(Action = "http://kactus/IKNmRelerWCF/AS_GetParams", ReplyAction = "http://kactus/IKNmRelerWCF/AS_GetParamsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKNmRelerWCF/AS_RowRequest", ReplyAction = "http://kactus/IKNmRelerWCF/AS_RowRequestResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKNmRelerWCF/AS_Execute", ReplyAction = "http://kactus/IKNmRelerWCF/AS_ExecuteResponse")]
        [ServiceKnownType(typeof(object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKNmRelerWCF/ProgramLogin", ReplyAction = "http://kactus/IKNmRelerWCF/ProgramLoginResponse")]
        [ServiceKnownType(typeof(object[]))]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);

        [OperationContract(Action = "http://kactus/IKNmRelerWCF/Generic", ReplyAction = "http://kactus/IKNmRelerWCF/GenericResponse")]
        [ServiceKnownType(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);

        [OperationContract(Action = "http://kactus/IKNmRelerWCF/BuscarFechaServidor", ReplyAction = "http://kactus/IKNmRelerWCF/BuscarFechaServidorResponse")]
        DateTime BuscarFechaServidor();

        [OperationContract(Action = "http://kactus/IKNmRelerWCF/ActualizarSalidas", ReplyAction = "http://kactus/IKNmRelerWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);

        [OperationContract(Action = "http://kactus/IKNmRelerWCF/BuscarPathProgramaArreglo", ReplyAction = "http://kactus/IKNmRelerWCF/BuscarPathProgramaArregloResponse")]
        [ServiceKnownType(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);

        [OperationContract(Action = "http://kactus/IKNmRelerWCF/GenerarRMT", ReplyAction = "http://kactus/IKNmRelerWCF/GenerarRMTResponse")]
        [ServiceKnownType(typeof(object[]))]
        int GenerarRMT(object[] pDataIN);

        [OperationContract(Action = "http://kactus/IKNmRelerWCF/AsignaEmpresa", ReplyAction = "http://kactus/IKNmRelerWCF/AsignaEmpresaResponse")]
        [ServiceKnownType(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);

        [OperationContract(Action = "http://kactus/IKNmRelerWCF/EjecutarSQL", ReplyAction = "http://kactus/IKNmRelerWCF/EjecutarSQLResponse")]
        [ServiceKnownType(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
