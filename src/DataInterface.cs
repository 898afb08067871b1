/*
 * Declares the contract between the data service and its callers. A host reports which PAC type is
 * active, and the provider lists, loads, saves, links and deletes records by set name. Where a
 * uiType parameter is optional it defaults to "set", the value GlobalConst.GetUiType returns for
 * any name other than Configs and Radios.
 */
using BL.Utility;
using Pritatro.CommonCPS.Server.EntityModel;
using System.Collections.Generic;

namespace DB.Interface
{
    public interface IDataAccessHost
    {
        PACType CurrentPac { get; }
    }

    public interface IDataProvider
    {
        List<ConfigurationSummary> RetreiveConfigNameList();

        List<string> RetrieveRadioNameList();

        void SaveRecordsDataToOneSet(DBNode rootNode, string featureName, string uiType);

        Dictionary<string, List<ReferenceMap>> RetrieveRecordReferedBy(List<string> uuidList, string uiType);

        DBNode RetrieveRecordsFromOneSet(string setName, string parentSetName, string parentSetUUID, string uiType = "set");

        void ModifyRecords(List<DBUpdate> nodes, List<RelationshipMap> relationshipChanges);

        void DeleteRecords(List<RecordSummary> records);

        List<string> AddRecords(List<DBNode> nodes, string setName, string uiType);

        DBNode RetriveRecords(string setName, string uiType = "set", bool recusive = false);

        DBNode RetriveRecords(string setName, List<string> uuidList, string uiType = "set", bool recusive = false);

        DBNode RetriveRecordStructure(string setName, string uiType = "set");

        List<SetSummary> GetSummaryFormSetPool(string setName);

        List<DBNode> GetRadioListDBNode();

        /// <summary>
        /// Returns summaries of the records in setName that the parent record links to.
        /// </summary>
        List<SetSummary> GetSummaryFormSetBySlaveUuid(string setName, string parentSetName, string recordUuid);
    }
}
