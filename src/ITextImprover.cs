namespace KeyReverse
{
    /// <summary>Подключаемый улучшатель текста (ImproverRegistry); Id сверяется с AppSettings.ImproverProvider.</summary>
    internal interface ITextImprover
    {
        string Id { get; }
    }
}
