// Stand-in for the maker's management data service client (not served by any registry): reads the
// organization's dashboards from the management API and saves the ones marked as updated.
using MobiSolutions.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MobiManagement.DataModel
{
    public class MobiDashboard
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public DateTime? GW_NowRunning { get; set; }
        public DateTime? GW_BeforeRun { get; set; }
        public DateTime? GW_AfterRun { get; set; }
        public DateTime? GW_LastCompletedTime { get; set; }
        public string GW_InstanceName { get; set; }
        public int? GW_RunStatusEnum { get; set; }
        public string GW_Text { get; set; }
    }

    public class MobiManagementDataModel
    {
        private readonly HttpRestClient restClient;
        private readonly List<MobiDashboard> updated = new List<MobiDashboard>();

        public MobiManagementDataModel(Uri serviceRoot, string accessToken)
        {
            restClient = new HttpRestClient(serviceRoot.ToString(), new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Authorization_Bearer", accessToken)
            });
        }

        public IQueryable<MobiDashboard> Dashboards =>
            (restClient.GetAsync<ODataResult<MobiDashboard>>("Dashboards").GetAwaiter().GetResult()?.Value ?? new List<MobiDashboard>()).AsQueryable();

        public void UpdateObject(object entity)
        {
            if (entity is MobiDashboard dashboard && !updated.Contains(dashboard)) updated.Add(dashboard);
        }

        public void SaveChanges()
        {
            foreach (var dashboard in updated)
            {
                restClient.PutAsync<MobiDashboard, object>($"Dashboards({dashboard.Id})", dashboard).GetAwaiter().GetResult();
            }
            updated.Clear();
        }
    }
}
