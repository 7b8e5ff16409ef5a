/*
 * Sets up an AddonsView: avs hands the view either to avm, when one is set, or to avr along with a
 * new root service provider. The nested Build methods each return a new converter instance or a
 * data template.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Threading;
using SoltaLor.Services;
using SoltaLor.Views;
using Projektanker.Icons.Avalonia;
using SoltaLor.Converters;
using Avalonia.Layout;
using LoadingIndicators.Avalonia;
using Avalonia.Input;

namespace SoltaLor.Views
{
    public partial class AddonsView : UserControl
    {
        static void avs(AddonsView obj)
        {
            // When avm is set it replaces the default path, and the early return keeps avr from
            // also running on the same view.
            if (avm != null)
            {
                avm.Invoke(obj);
                return;
            }
            // Without avm, avr gets the view and a root service provider created with no parent
            // provider.
            avr(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), obj);
        }

        private partial class XamlClosure_8
        {
            /// <summary>
            /// Build_1 to Build_6 ignore serviceProvider and return a fresh converter on every
            /// call, so callers never share an instance.
            /// </summary>
            public static object Build_1(IServiceProvider serviceProvider)
            {
                return new InverseBoolConverter();
            }

            public static object Build_2(IServiceProvider serviceProvider)
            {
                return new BooleanToBrushConverter();
            }

            public static object Build_3(IServiceProvider serviceProvider)
            {
                return new BooleanToThicknessConverter();
            }

            public static object Build_4(IServiceProvider serviceProvider)
            {
                return new SortingOptionToIconConverter();
            }

            public static object Build_5(IServiceProvider serviceProvider)
            {
                return new EnumDescriptionConverter();
            }

            public static object Build_6(IServiceProvider serviceProvider)
            {
                return new StringToBrushConverter();
            }

            public static object Build_7(IServiceProvider serviceProvider)
            {
                var template = new DataTemplate();
                // The template's controls are not built here. The factory holds Build_8 and this
                // serviceProvider, so the content is produced later, when it is requested.
                template.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(Build_8, serviceProvider);
                return template;
            }
        }
    }
}
