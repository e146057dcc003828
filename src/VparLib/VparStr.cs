namespace VparCore
{
    /// <summary>String helpers; frmMain holds one and calls nothing on it.</summary>
    public class VparStr
    {
    }
}
