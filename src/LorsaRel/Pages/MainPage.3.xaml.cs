namespace LorsaRel.Pages
{
    public partial class MainPage : ContentPage
    {
    }
}
