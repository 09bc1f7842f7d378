/*
 * Checks that the view model's update-message command sets Message and raises PropertyChanged only
 * when the value actually changes.
 */
using SmartNodeOps.ViewModels;
using Xunit;

namespace SmartNodeOps.Tests;

public class MainWindowViewModelTests
{
    [Fact]
    public void UpdateMessageCommandSetsMessageAndNotifiesOnlyOnChange()
    {
        var viewModel = new MainWindowViewModel();
        var changed = new List<string?>();
        viewModel.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        viewModel.UpdateMessageCommand.Execute(null);
        // The second run sets the same text, so the single recorded change expects Message to
        // notify just once.
        viewModel.UpdateMessageCommand.Execute(null);

        Assert.Equal("Message Updated!", viewModel.Message);
        Assert.Equal(new[] { nameof(MainWindowViewModel.Message) }, changed);
    }
}
