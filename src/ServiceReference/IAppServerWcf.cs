using System;
using System.ServiceModel;

namespace KNmImcheBD.ServiceReference
{
    [System.CodeDom.Compiler.GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(Namespace = "http://kactus", ConfigurationName = "ServiceReference.IKNmImcheWCF", SessionMode = SessionMode.Required)]
    public interface IAppServerWcf
    {
        [OperationContract(Action = "http://kactus/IKNmImcheWCF/AS_ApplyUpdates", ReplyAction = "http://kactus/IKNmImcheWCF/AS_ApplyUpdatesResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKNmImcheWCF/AS_GetRecords", ReplyAction = "http://kactus/IKNmImcheWCF/AS_GetRecordsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKNmImcheWCF/AS_DataRequest", ReplyAction = "http://kactus/IKNmImcheWCF/AS_DataRequestResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_DataRequest(string ProviderName, object[] Data);

        [OperationContract(Action = "http://kactus/IKNmImcheWCF/AS_GetProviderNames", ReplyAction = "http://kactus/IKNmImcheWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();

        [OperationContract(Action = "http://kactus/IKNmImcheWCF/AS_GetParams", ReplyAction = "http://kactus/IKNmImcheWCF/AS_GetParamsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKNmImcheWCF/AS_RowRequest", ReplyAction = "http://kactus/IKNmImcheWCF/AS_RowRequestResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKNmImcheWCF/AS_Execute", ReplyAction = "http://kactus/IKNmImcheWCF/AS_ExecuteResponse")]
        [ServiceKnownType(typeof(object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKNmImcheWCF/ProgramLogin", ReplyAction = "http://kactus/IKNmImcheWCF/ProgramLoginResponse")]
        [ServiceKnownType(typeof(object[]))]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);

        [OperationContract(Action = "http://kactus/IKNmImcheWCF/Generic", ReplyAction = "http://kactus/IKNmImcheWCF/GenericResponse")]
        [ServiceKnownType(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);

        [OperationContract(Action = "http://kactus/IKNmImcheWCF/BuscarFechaServidor", ReplyAction = "http://kactus/IKNmImcheWCF/BuscarFechaServidorResponse")]
        DateTime BuscarFechaServidor();

        [OperationContract(Action = "http://kactus/IKNmImcheWCF/ActualizarSalidas", ReplyAction = "http://kactus/IKNmImcheWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);

        [OperationContract(Action = "http://kactus/IKNmImcheWCF/BuscarPathProgramaArreglo", ReplyAction = "http://kactus/IKNmImcheWCF/BuscarPathProgramaArregloResponse")]
        [ServiceKnownType(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);

        [OperationContract(Action = "http://kactus/IKNmImcheWCF/GenerarRMT", ReplyAction = "http://kactus/IKNmImcheWCF/GenerarRMTResponse")]
        [ServiceKnownType(typeof(object[]))]
        int GenerarRMT(object[] pDataIN);

        [OperationContract(Action = "http://kactus/IKNmImcheWCF/AsignaEmpresa", ReplyAction = "http://kactus/IKNmImcheWCF/AsignaEmpresaResponse")]
        [ServiceKnownType(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);

        [OperationContract(Action = "http://kactus/IKNmImcheWCF/EjecutarSQL", ReplyAction = "http://kactus/IKNmImcheWCF/EjecutarSQLResponse")]
        [ServiceKnownType(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
