namespace FenleNix.Core
{
    // One progress report; a negative Fraction means no measurable progress.
    public class Step
    {
        public string Title { get; set; }
        public string Detail { get; set; }
        public double Fraction { get; set; }
    }
}
