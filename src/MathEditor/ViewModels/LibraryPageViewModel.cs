/*
 * Backs the library page. Construction starts loading every library entry into LibraryItems, and
 * InsertCommand forwards a LaTeX string to LatexInsertFromLibraryEvent for any subscriber.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Caldarix.MathEditor.Entities;
using Caldarix.MathEditor.Contracts;
using Microsoft.Maui.Controls;
using System.Collections.ObjectModel;

namespace Caldarix.MathEditor.ViewModels
{
    public class LibraryPageViewModel : INotifyPropertyChanged
    {
        private readonly ILibraryService _libraryService;
        private Command<string> _insertCommand;

        public Command<string> InsertCommand
        {
            get => _insertCommand;
            set
            {
                _insertCommand = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InsertCommand)));
            }
        }
        public event Action<string> LatexInsertFromLibraryEvent;
        public ObservableCollection<LibraryEntity> LibraryItems { get; private set; } = new ObservableCollection<LibraryEntity>();

        public LibraryPageViewModel(ILibraryService libraryService)
        {
            _libraryService = libraryService;
            // The command parameter is passed on unchanged; with no subscriber, running the
            // command does nothing.
            InsertCommand = new Command<string>(l =>
            {
                LatexInsertFromLibraryEvent?.Invoke(l);
            });

            // This is async void and not awaited, so the constructor returns before loading
            // finishes and items appear in the bound collection later.
            LoadDataAsync();
        }
        private async void LoadDataAsync()
        {
            try
            {
                // The bool result is ignored; if initialization failed, GetAll throws, the catch
                // swallows it, and LibraryItems stays empty.
                await _libraryService.InitializeAsync();

                var libs = await _libraryService.GetAll();
                foreach (var item in libs)
                {
                    LibraryItems.Add(item);
                }
            }
            catch(Exception ex) 
            { 
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
