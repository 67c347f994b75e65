using System.Linq;
using Mono.Cecil;
using Xunit;

namespace DraleRel.Tests
{
    /* The lookup NewUiHost.AddScreenTemplates makes (XxxViewModel -> Views.NewUi.Screens.XxxScreen),
       read from the built assembly's metadata, since WPF types do not load under Mono. */
    public class NewUiScreenViewsTests
    {
        [Fact]
        public void EveryScreenViewModelHasItsScreenView()
        {
            var path = typeof(FennoLin.ViewModels.NewUi.HomeScreenViewModel).Assembly.Location;
            using (var module = ModuleDefinition.ReadModule(path))
            {
                var names = module.Types.Select(t => t.FullName).ToList();
                var viewModels = module.Types.Where(t => t.Namespace == "FennoLin.ViewModels.NewUi.Screens"
                    && t.Name.EndsWith("ViewModel") && !t.IsAbstract).ToList();
                Assert.NotEmpty(viewModels);
                var missing = viewModels.Select(t => t.Name.Substring(0, t.Name.Length - "ViewModel".Length) + "Screen")
                    .Where(view => !names.Contains("FennoLin.Views.NewUi.Screens." + view));
                Assert.Empty(missing);
            }
        }
    }
}
