/*
 * Gives every button a press effect through class-wide handlers: a left press shrinks the button's
 * scale transform to Echelle in 70 ms and dims its opacity to 88%, storing the prior opacity in an
 * attached property. A left release or the mouse leaving restores that opacity and springs the
 * scale back to 1 over 260 ms. The stored opacity links the two halves, since Relacher does
 * nothing unless Appuyer recorded a value.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace IxmeVo.Services
{
    /// <summary>
    /// Effet d'appui global pour les boutons : léger zoom à la pression,
    /// rebond élastique au relâchement, assombrissement léger. Les
    /// RenderTransform déjà gelés (styles statiques) sont ignorés : les
    /// boutons gardent alors leur comportement visuel d'origine.
    /// </summary>
    public static class EffetClic
    {
        const double Echelle = 0.95;

        public static void ActiverPourTousLesBoutons()
        {
            // Registering on ButtonBase covers every class derived from it, and the final true
            // runs the handler even after the button itself has marked the press as handled.
            EventManager.RegisterClassHandler(typeof(ButtonBase),
                UIElement.PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler((s, _) => Appuyer(s as ButtonBase)), true);
            EventManager.RegisterClassHandler(typeof(ButtonBase),
                UIElement.PreviewMouseLeftButtonUpEvent,
                new MouseButtonEventHandler((s, _) => Relacher(s as ButtonBase)), true);
            // Leaving counts as a release, so a button dragged off while held does not stay shrunk
            // and dimmed.
            EventManager.RegisterClassHandler(typeof(ButtonBase),
                UIElement.MouseLeaveEvent,
                new MouseEventHandler((s, _) => Relacher(s as ButtonBase)), true);
        }

        static ScaleTransform? Transformation(ButtonBase? bouton)
        {
            if (bouton == null || !bouton.IsEnabled) return null;
            // Frozen transforms cannot be animated, so they are skipped; any other transform than
            // identity is likewise left alone rather than replaced.
            if (bouton.RenderTransform is ScaleTransform st && !st.IsFrozen) return st;
            if (bouton.RenderTransform != null && bouton.RenderTransform != Transform.Identity)
                return null;
            var nouvelle = new ScaleTransform(1, 1);
            bouton.RenderTransformOrigin = new Point(0.5, 0.5);
            bouton.RenderTransform = nouvelle;
            return nouvelle;
        }

        static void Appuyer(ButtonBase? bouton)
        {
            var st = Transformation(bouton);
            if (st == null) return;
            Animer(st, Echelle, 70, null);
            // Only the first press stores an opacity, so a repeated press before release cannot
            // record the dimmed value as the original.
            if (double.IsNaN((double)bouton!.GetValue(OpaciteOrigineProperty)))
                bouton.SetValue(OpaciteOrigineProperty, bouton.Opacity);
            // SetCurrentValue leaves the opacity's source as it was, so style triggers still apply.
            bouton.SetCurrentValue(UIElement.OpacityProperty, bouton.Opacity * 0.88);
        }


        static void Relacher(ButtonBase? bouton)
        {
            if (bouton == null) return;
            double opacite = (double)bouton.GetValue(OpaciteOrigineProperty);
            if (double.IsNaN(opacite)) return;
            bouton.SetCurrentValue(UIElement.OpacityProperty, opacite);
            // Resetting to the NaN default marks the button as not pressed for the next cycle.
            bouton.ClearValue(OpaciteOrigineProperty);
            if (bouton.RenderTransform is ScaleTransform st && !st.IsFrozen)
                Animer(st, 1.0, 260, new ElasticEase { Oscillations = 1, Springiness = 6, EasingMode = EasingMode.EaseOut });
        }

        static void Animer(ScaleTransform st, double cible, int ms, IEasingFunction? courbe)
        {
            // No From value is given, so each animation starts from the current animated scale and
            // a quick release reverses smoothly mid-shrink.
            var anim = new DoubleAnimation(cible, TimeSpan.FromMilliseconds(ms)) { EasingFunction = courbe };
            st.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
            st.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
        }

        /// <summary>
        /// NaN, the default, means no press is in progress for that button.
        /// </summary>
        static readonly DependencyProperty OpaciteOrigineProperty =
            DependencyProperty.RegisterAttached("OpaciteOrigine", typeof(double), typeof(EffetClic),
                new PropertyMetadata(double.NaN));
    }
}
