namespace BusinessApp.Model
{
    public class BA_App
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
