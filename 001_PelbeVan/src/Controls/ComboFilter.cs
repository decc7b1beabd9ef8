using System;
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace PelbeVan.Controls;

/// <summary>
/// Convierte un ComboBox editable en un buscador que filtra la lista mientras
/// se escribe, sin quitar el foco ni mover el cursor de la caja de texto. Se
/// activa en todo ComboBox que lo declare —
/// <code>controls:ComboFilter.Path="Display"</code> (la propiedad de cada ítem
/// sobre la que se busca).
///
/// Con la caja vacía se ve la lista entera. Al escribir quedan los ítems cuyo
/// texto contiene lo tecleado, sin distinguir mayúsculas. Con la búsqueda
/// activa y nada elegido, Enter toma la primera coincidencia. Al cerrarse la
/// lista con un ítem elegido se quita el filtro.
///
/// Conserva los datos: el ItemsSource se sustituye por una ListCollectionView
/// (que filtra la vista, no los datos) sobre la misma lista de objetos, así
/// que el SelectedItem enlazado sigue funcionando. Si el ItemsSource no es una
/// IList no se filtra.
/// </summary>
public static class ComboFilter {
    public static readonly DependencyProperty PathProperty =
        DependencyProperty.RegisterAttached("Path", typeof(string), typeof(ComboFilter),
            new PropertyMetadata(null, OnPathChanged));

    public static string? GetPath(DependencyObject d) => (string?)d.GetValue(PathProperty);
    public static void SetPath(DependencyObject d, string? value) => d.SetValue(PathProperty, value);

    private sealed class FilterState {             // por combo
        public ListCollectionView? View;
        public TextBox? Box;
        public PropertyInfo? Prop;
        public Type? PropOwner;
        public EventHandler? SourceChanged;
        public bool Busy;
    }

    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached("State", typeof(FilterState), typeof(ComboFilter));

    private static void OnPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        if (d is not ComboBox cb) return;
        // Removing the handler first keeps a single subscription however many times Path changes.
        cb.Loaded -= OnLoaded;
        cb.Loaded += OnLoaded;
        if (cb.IsLoaded) Attach(cb);
    }

    private static void OnLoaded(object sender, RoutedEventArgs e) =>
        Attach((ComboBox)sender);

    private static void Attach(ComboBox cb) {
        // Loaded fires again each time the combo re-enters the visual tree, and OnPathChanged may
        // also call Attach, so a state that already has a box means the handlers are attached; only
        // the ItemsSource watcher, released at Unloaded, is attached again.
        if (cb.GetValue(StateProperty) is FilterState prev && prev.Box != null) {
            if (prev.SourceChanged is EventHandler h) {
                DependencyPropertyDescriptorFor(cb)?.RemoveValueChanged(cb, h);
                DependencyPropertyDescriptorFor(cb)?.AddValueChanged(cb, h);
            }
            EnsureView(cb, prev);
            return;
        }
        // The template must be applied before PART_EditableTextBox can be found; without that part
        // nothing is attached.
        cb.ApplyTemplate();
        if (cb.Template?.FindName("PART_EditableTextBox", cb) is not TextBox box) return;

        var state = new FilterState { Box = box };
        cb.SetValue(StateProperty, state);

        cb.IsEditable = true;
        // Built-in text search would complete and overwrite what the user types.
        cb.IsTextSearchEnabled = false;
        // The view's current item moves as the filter changes, and it must not drive the
        // selection.
        cb.IsSynchronizedWithCurrentItem = false;
        cb.StaysOpenOnEdit = true;

        EnsureView(cb, state);

        box.TextChanged += (_, _) => { if (!state.Busy) OnTyped(cb, state); };

        // Enter con la búsqueda activa y nada elegido: se toma la primera
        // coincidencia y se cierra la lista.
        cb.PreviewKeyDown += (_, e) => {
            if (e.Key != Key.Enter || state.View == null || state.View.Filter == null) return;
            if (cb.SelectedItem == null && state.View.Count > 0) {
                cb.SelectedItem = state.View.GetItemAt(0);
                cb.IsDropDownOpen = false;
                e.Handled = true;
            }
        };

        // Al cerrarse, si ya hay un ítem elegido se restituye la lista íntegra
        // para que ningún filtro viejo acompañe a la selección.
        cb.DropDownClosed += (_, _) => {
            // Closing with nothing chosen keeps the filter.
            if (state.View != null && cb.SelectedItem != null)
                state.View.Filter = null;
        };

        EventHandler sourceChanged = (_, _) => EnsureView(cb, state);
        state.SourceChanged = sourceChanged;
        DependencyPropertyDescriptorFor(cb)?.AddValueChanged(cb, sourceChanged);
        // Unloaded releases the descriptor's reference to the combo; Loaded attaches it again.
        cb.Unloaded += (_, _) =>
            DependencyPropertyDescriptorFor(cb)?.RemoveValueChanged(cb, sourceChanged);
    }

    private static DependencyPropertyDescriptor? DependencyPropertyDescriptorFor(ComboBox cb) =>
        DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(ComboBox));

    // Vista filtrable sobre el ItemsSource actual (se rehace si el origen cambió).
    private static void EnsureView(ComboBox cb, FilterState state) {
        if (state.Busy) return;
        // Setting ItemsSource to the view raises the ItemsSource change callback again; that
        // callback must not wrap the view itself.
        if (cb.ItemsSource is ListCollectionView cur && cur == state.View) return;
        if (cb.ItemsSource is not IList list) return;

        // Busy makes the change callback raised by SetCurrentValue return early.
        state.Busy = true;
        try {
            state.View = new ListCollectionView(list);
            cb.SetCurrentValue(ItemsControl.ItemsSourceProperty, state.View);
        }
        finally { state.Busy = false; }
    }

    // Texto de la propiedad indicada en Path (la PropertyInfo se guarda por
    // tipo); sin ella, el ToString del ítem.
    private static string TextOf(FilterState state, object item, string path) {
        if (item == null) return "";
        var t = item.GetType();
        // The lookup is cached per runtime type; with mixed item types it repeats at each switch,
        // and a missing property falls back to ToString.
        if (state.Prop == null || state.PropOwner != t) {
            state.Prop = t.GetProperty(path);
            state.PropOwner = t;
        }
        return state.Prop?.GetValue(item)?.ToString() ?? item.ToString() ?? "";
    }

    // Texto que muestra el combo para un ítem (TextSearch.TextPath o
    // DisplayMemberPath; si no hay ninguno, su ToString).
    private static string DisplayOf(ComboBox cb, object? item) {
        if (item == null) return "";
        string? p = TextSearch.GetTextPath(cb);
        if (string.IsNullOrEmpty(p)) p = cb.DisplayMemberPath;
        return !string.IsNullOrEmpty(p) ? item.GetType().GetProperty(p)?.GetValue(item)?.ToString() ?? ""
                                        : item.ToString() ?? "";
    }

    private static void OnTyped(ComboBox cb, FilterState state) {
        if (state.View == null || state.Box == null) return;

        string texto = state.Box.Text ?? "";
        string path = GetPath(cb) ?? "";
        // Text equal to the selected item's display text is the combo showing its selection, not a
        // search.
        if (texto.Length == 0 ||
            (cb.SelectedItem != null && texto == DisplayOf(cb, cb.SelectedItem))) {
            state.View.Filter = null;
            return;
        }

        // Whitespace-only text leaves an empty needle, which every item contains, so the full list
        // shows.
        string needle = texto.Trim();

        // Si ya había un ítem seleccionado, se rompe la selección para poder
        // cambiar a otro, conservando el texto y la posición del cursor.
        if (cb.SelectedItem != null) {
            int caret = state.Box.CaretIndex;
            // Clearing SelectedItem rewrites the box text; Busy keeps that TextChanged from
            // re-entering OnTyped.
            state.Busy = true;
            try {
                cb.SelectedItem = null;
                if (state.Box.Text != texto) state.Box.Text = texto;
                state.Box.CaretIndex = Math.Min(caret, texto.Length);
            }
            finally { state.Busy = false; }
        }

        // Se filtra por la propiedad de Path, sin distinguir mayúsculas.
        state.View.Filter = o => TextOf(state, o, path)
            .Contains(needle, StringComparison.OrdinalIgnoreCase);

        // Se abre la lista si el combo tiene el foco, dejando el cursor al final.
        if (!cb.IsDropDownOpen && cb.IsKeyboardFocusWithin) {
            cb.IsDropDownOpen = true;
            // Deferring to Input priority lets the opening drop-down finish before the caret is
            // put at the end.
            cb.Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)(() => {
                state.Box.SelectionLength = 0;
                state.Box.SelectionStart = state.Box.Text.Length;
            }));
        }
    }
}
