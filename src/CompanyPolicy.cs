/*
 * Rules keyed on names and IDs: IsCompany accepts ID 3 or a name containing gordion or company in
 * any case, with null counting as empty.
 */
namespace TheFinalQuota
{
    public static class CompanyPolicy
    {
        public static bool IsCompany(int id, string name)
        {
            string norm = (name ?? "").ToLowerInvariant();
            return id == 3 || norm.Contains("gordion") || norm.Contains("company");
        }

        /// <summary>
        /// Returns false for any Company door, whatever isEntrance is.
        /// </summary>
        public static bool CanUseDoor(bool company, bool isEntrance)
        { return !company; }

        public static bool AllowedEnemy(string ai)
        { return ai == "TestEnemy" || ai == "LassoManAI"; }
    }
}
