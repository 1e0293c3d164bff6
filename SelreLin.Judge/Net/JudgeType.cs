namespace SelreLin.Judge.Net
{
    /// <summary>
    /// A phone's role. The server names judges by these numbers, so the order is fixed.
    /// </summary>
    public enum JudgeType
    {
        StyleA,
        StyleB,
        StyleC,
        StyleD,
        StyleE,
        Landing,
        Distance,
        Speed,
        EquipmentControl,
        Measurements,
    }
}
