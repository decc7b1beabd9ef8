namespace ZendeRix.Models
{
    public partial class CounterCloseModel
    {
        /// <summary>The staff whose counter the line belongs to, as the day counter report lists it.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public string Staff { get; set; } = "";
    }
}
