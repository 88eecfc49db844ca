/*
 * Shapes an upgrade-check reply as return_code, return_msg and return_data. return_data is either
 * an object with DownUrl, Version, Memo, PublishDate and is_force, or a plain string.
 */
namespace BatchPrint.Models;

public class UpgradeInfo_Internal
{
    public string DownUrl { get; set; }
    public string Version { get; set; }
    public string Memo { get; set; }
    public string PublishDate { get; set; }
    public int is_force { get; set; }
}

public class UpgradeInfo
{
    public int return_code { get; set; }
    public UpgradeInfo_Internal return_data { get; set; }
    public string return_msg { get; set; }
}

public class UpgradeInfo_String
{
    public int return_code { get; set; }
    public string return_data { get; set; }
    public string return_msg { get; set; }
}
