namespace SolbeLor.VectorNetworkAnalysis.ScpiServer.Attributes
{
    /// <summary>
    /// Ids of the attribute-registered commands (ScpiBaseNodeAttribute.Id, the short node names
    /// joined by '_'); the tree is built in this order, parents first.
    /// </summary>
    public enum ScpiCommandID
    {
        CAL_ACHP,
        CAL_ACHP_RES_CH1,
        CAL_ACHP_RES_CH2,
        CAL_VREF_CH1_INT,
        CAL_VREF_CH2_INT,
        CAL_VREF_CH1_EXT,
        CAL_VREF_CH2_EXT,
        CAL_VREF_RES
    }
}
