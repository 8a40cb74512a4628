/*
 * Hosts a content view whose data comes from a DesignTemplatesItemContainerViewModel. Assigning
 * ViewModel stores it as a bindable value, and the change callback makes it the control's
 * BindingContext. Items is read straight from that view model rather than from its own bindable
 * property. Three command properties hold the add, tapped and edit commands that a parent can set.
 */
using ObnoZa.Model.DataModel;
using ObnoZa.ViewModel;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace ObnoZa.Components.DesignTemplatesItemContainer;

public partial class DesignTemplatesItemContainer : ContentView
{
    /// <summary>
    /// This class only stores these commands and never executes them itself.
    /// </summary>
    public static readonly BindableProperty AddItemCommandProperty =
    BindableProperty.Create(nameof(AddItemCommand), typeof(ICommand), typeof(DesignTemplatesItemContainer));

    public static readonly BindableProperty ItemTappedCommandProperty =
    BindableProperty.Create(nameof(ItemTappedCommand), typeof(ICommand), typeof(DesignTemplatesItemContainer));

    public static readonly BindableProperty ItemEditCommandProperty =
    BindableProperty.Create(nameof(ItemEditCommand), typeof(ICommand), typeof(DesignTemplatesItemContainer));

    /// <summary>
    /// Every change to this property, whether made through the setter or a binding, runs
    /// OnViewModelChanged.
    /// </summary>
    public static readonly BindableProperty ViewModelProperty =
    BindableProperty.Create(
        nameof(ViewModel),
        typeof(DesignTemplatesItemContainerViewModel),
        typeof(DesignTemplatesItemContainer),
        propertyChanged: OnViewModelChanged);

    public static readonly BindableProperty ItemsProperty =
    BindableProperty.Create(nameof(Items), typeof(ObservableCollection<ObnoZaImageModel>),
    typeof(DesignTemplatesItemContainer), new ObservableCollection<ObnoZaImageModel>());

    public Command AddItemCommand
    {
        get => (Command)GetValue(AddItemCommandProperty);
        set => SetValue(AddItemCommandProperty, value);
    }

    public Command ItemTappedCommand
    {
        get => (Command)GetValue(ItemTappedCommandProperty);
        set => SetValue(ItemTappedCommandProperty, value);
    }

    public Command ItemEditCommand
    {
        get => (Command)GetValue(ItemEditCommandProperty);
        set => SetValue(ItemEditCommandProperty, value);
    }

    public ObservableCollection<ObnoZaImageModel> Items
    {
        // With no view model, each read returns a new empty collection, so anything added to it is
        // not kept.
        get => ViewModel is not null ? ViewModel.Items! : new ObservableCollection<ObnoZaImageModel>();
    }

    public DesignTemplatesItemContainerViewModel ViewModel
    {
        get => (DesignTemplatesItemContainerViewModel)GetValue(ViewModelProperty);
        set
        {
            SetValue(ViewModelProperty, value);

            OnPropertyChanged(nameof(ViewModel));
            // Raising Items as well makes bindings re-read the collection from the newly assigned
            // view model.
            OnPropertyChanged(nameof(Items));
        }
    }

    private static void OnViewModelChanged(
    BindableObject bindable,
    object oldValue,
    object newValue)
    {
        var control = (DesignTemplatesItemContainer)bindable;
        // A null or other-typed value leaves the previous BindingContext unchanged.
        if (newValue is DesignTemplatesItemContainerViewModel vm)
        {
            control.BindingContext = vm;
        }
    }

    public DesignTemplatesItemContainer()
	{
		InitializeComponent();
    }
}
