namespace Kingdee.BOS.App.ClearAndInitDataPlugIn
{
    /// <summary>
    /// 清理步骤，保存在用户参数ClearAndInitClearStep中，用于中断后从保存的步骤继续执行
    /// </summary>
    internal enum ClearStep
    {
        None,
        Step_Filting,
        Step_Relationing,
        Step_Registering,
        Step_FormatDataing,
        /// <summary>
        /// Shares the value of Step_FormatDataing: Step_Registering saves that step, and each clear
        /// rule then runs its Clear step.
        /// </summary>
        Clear = Step_FormatDataing,
        Report,
        Step_FormatFilting,
        Step_Deleting,
        Step_UnRegistering
    }
}
