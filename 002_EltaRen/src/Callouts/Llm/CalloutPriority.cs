namespace EltaRen.Callouts.Llm
{
    /// <summary>Response code of a callout template: Code 1 routine, Code 2 urgent, Code 3 emergency.</summary>
    internal enum CalloutPriority
    {
        Code1,
        Code2,
        Code3,
    }
}
