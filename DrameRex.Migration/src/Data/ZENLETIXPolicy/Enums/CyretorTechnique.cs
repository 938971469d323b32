namespace DrameRex.Migration.Data.ZENLETIXPolicy.Enums
{
    /// <summary>
    /// Exploit protection techniques of a policy, by layer (l0 .. l3), as named in the policy
    /// settings; None for an entry without a technique.
    /// </summary>
    public enum CyretorTechnique
    {
        None,
        l0_dep,
        l0_ah,
        l0_dah,
        l0_baslr,
        l0_vb_disable,
        l0_xmlhttp,
        l1_dep,
        l1_wpm,
        l1_piv,
        l1_ropc32,
        l1_ropc64,
        l1_ropr32,
        l1_ropr64,
        l2_caller,
        l3_dll,
        l3_vb_exec,
        l3_msgbox,
        l3_javain,
        l3_javaout,
        l3_javasock,
        l3_javacmd
    }
}
