/*
 * Gives the SAHP traffic-stop callout six more agency variants; each subclass overrides only two
 * properties, the agency key and the officer model list, and the inherited TrafficStopBackupSAHP
 * code does the rest.
 */
using LSPD_First_Response.Mod.Callouts;

namespace _1803StandardCallouts
{
    // Officer models that follow each agency's default patrol cars: police cars or sheriff cars.
    internal static class AgencyOfficers
    {
        /// <summary>
        /// Both arrays are shared by every class that returns them, so changing an entry changes it
        /// for all those agencies.
        /// </summary>
        public static readonly string[] CityPolice = { "S_M_Y_COP_01", "S_F_Y_COP_01" };
        public static readonly string[] Sheriff = { "S_M_Y_SHERIFF_01", "S_F_Y_SHERIFF_01" };
    }

    // The SAHP traffic stop for the other agencies: each reads its own INI section and
    // traffic-stop locations, and spawns its own officer models.
    [CalloutInfo("SVPD Traffic Stop Backup Required", CalloutProbability.High)]
    public class TrafficStopBackupSVPD : TrafficStopBackupSAHP
    {
        /// <summary>
        /// The tests write a Vehicles key under an INI section with exactly this name and compare
        /// the scene with LocationChooser's closest stop for it, so this string has to match both.
        /// </summary>
        protected override string Agency => "SVPD";
        protected override string[] OfficerModels => AgencyOfficers.CityPolice;
    }

    [CalloutInfo("BCSO Traffic Stop Backup Required", CalloutProbability.High)]
    public class TrafficStopBackupBCSO : TrafficStopBackupSAHP
    {
        protected override string Agency => "BCSO";
        /// <summary>
        /// The tests expect S_M_Y_SHERIFF_01 as the officer model for BCSO and LSSD, and
        /// S_M_Y_COP_01 for the city-police agencies.
        /// </summary>
        protected override string[] OfficerModels => AgencyOfficers.Sheriff;
    }

    [CalloutInfo("BCRP Traffic Stop Backup Required", CalloutProbability.High)]
    public class TrafficStopBackupBCRP : TrafficStopBackupSAHP
    {
        protected override string Agency => "BCRP";
        protected override string[] OfficerModels => AgencyOfficers.CityPolice;
    }

    [CalloutInfo("LSPD Traffic Stop Backup Required", CalloutProbability.High)]
    public class TrafficStopBackupLSPD : TrafficStopBackupSAHP
    {
        protected override string Agency => "LSPD";
        protected override string[] OfficerModels => AgencyOfficers.CityPolice;
    }

    [CalloutInfo("LSIA Traffic Stop Backup Required", CalloutProbability.High)]
    public class TrafficStopBackupLSIA : TrafficStopBackupSAHP
    {
        protected override string Agency => "LSIA";
        protected override string[] OfficerModels => AgencyOfficers.CityPolice;
    }

    [CalloutInfo("LSSD Traffic Stop Backup Required", CalloutProbability.High)]
    public class TrafficStopBackupLSSD : TrafficStopBackupSAHP
    {
        protected override string Agency => "LSSD";
        protected override string[] OfficerModels => AgencyOfficers.Sheriff;
    }
}
