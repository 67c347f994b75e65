using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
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
                var viewModels = ScreenViewModels(module);
                Assert.NotEmpty(viewModels);
                var missing = viewModels.Select(t => t.Name.Substring(0, t.Name.Length - "ViewModel".Length) + "Screen")
                    .Where(view => !names.Contains("FennoLin.Views.NewUi.Screens." + view));
                Assert.Empty(missing);
            }
        }

        // Each command of a screen view model, and each command and IsChecked of the rows in its
        // lists, is named as a binding path in the screen's XAML, so the user can reach it.
        [Fact]
        public void EveryScreenViewBindsTheCommandsAndRowTicksOfItsViewModel()
        {
            var path = typeof(FennoLin.ViewModels.NewUi.HomeScreenViewModel).Assembly.Location;
            var dir = new DirectoryInfo(Path.GetDirectoryName(path));
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "003_FennoLin"))) dir = dir.Parent;
            Assert.NotNull(dir);
            var views = Path.Combine(dir.FullName, "003_FennoLin", "src", "Views", "NewUi", "Screens");
            var missing = new List<string>();
            using (var module = ModuleDefinition.ReadModule(path))
            {
                foreach (var vm in ScreenViewModels(module))
                {
                    var view = vm.Name.Substring(0, vm.Name.Length - "ViewModel".Length) + "Screen.xaml";
                    var xaml = File.ReadAllText(Path.Combine(views, view));
                    var wanted = new List<string>();
                    foreach (var p in Properties(module, vm))
                    {
                        if (IsCommand(p.PropertyType)) wanted.Add(p.Name);
                        var row = RowType(module, p.PropertyType);
                        if (row != null)
                            wanted.AddRange(Properties(module, row).Where(r => IsCommand(r.PropertyType) || r.Name == "IsChecked").Select(r => r.Name));
                    }
                    missing.AddRange(wanted.Distinct()
                        .Where(n => !Regex.IsMatch(xaml, @"\{Binding\s+(Path=)?(DataContext\.)?" + n + @"[\s,}]"))
                        .Select(n => view + ":" + n));
                }
            }
            Assert.Empty(missing);
        }

        static List<TypeDefinition> ScreenViewModels(ModuleDefinition module)
        {
            return module.Types.Where(t => t.Namespace == "FennoLin.ViewModels.NewUi.Screens"
                && t.Name.EndsWith("ViewModel") && !t.IsAbstract).ToList();
        }

        // Public readable properties, the type's own and those of its bases in the same assembly.
        static IEnumerable<PropertyDefinition> Properties(ModuleDefinition module, TypeDefinition type)
        {
            for (var t = type; t != null; t = t.BaseType == null ? null : module.GetType(t.BaseType.FullName))
                foreach (var p in t.Properties.Where(p => p.GetMethod != null && p.GetMethod.IsPublic))
                    yield return p;
        }

        static bool IsCommand(TypeReference type)
        {
            return type.FullName.Contains("ICommand") || type.FullName.Contains("DelegateCommand");
        }

        // The row type of a list property, when the rows are the program's own type.
        static TypeDefinition RowType(ModuleDefinition module, TypeReference type)
        {
            var list = type as GenericInstanceType;
            if (list == null || list.GenericArguments.Count != 1
                || !new[] { "List`1", "IList`1", "IEnumerable`1", "ObservableCollection`1" }.Contains(list.ElementType.Name)) return null;
            return module.GetType(list.GenericArguments[0].FullName);
        }
    }
}
