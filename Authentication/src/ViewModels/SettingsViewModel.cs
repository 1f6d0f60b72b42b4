/*
 * Backs the settings window: it loads the server address and language list from storage, publishes
 * LanguageChanged when another language is picked, writes a new timeout to storage as soon as it
 * is set, and stores the address only when the apply command runs.
 */
using System;
using System.Linq;
using Prism.Mvvm;
using Common;
using Common.Interfaces;
using Prism.Commands;
using System.Windows.Forms;
using System.Globalization;
using Common.Models;
using System.Collections.ObjectModel;

namespace Authentication.ViewModels {
	public class SettingsViewModel : BaseViewModel {

		private int lang; // language index in the combobox
		private int timeout;
		private ObservableCollection<Language> languages;
		private string _ip;
		private System.Windows.Forms.FlowDirection f_direction;
		public int SelectedLanguage {
			get { return lang; }
			set {
				// Publishes only on a real change; -1 means no language matched, so nothing is
				// published.
				if (lang != value) {
					SetProperty(ref lang, value);
					if (value != -1)
						UpdateLanguage();
				}
			}
		}
		public int ServerTimeout {
			get { return timeout; }
			set {
				SetProperty(ref timeout, value);
				storage.SetServerTimeout(timeout);
			}
		}
		private void UpdateLanguage() {
			Language language = Languages[lang];
			EventService.GetEvent<LanguageChanged>().Publish(language.code);
		}
		public ObservableCollection<Language> Languages {
			get { return languages; }
			set { SetProperty(ref languages, value); }
		}
		public string IP {
			get { return _ip; }
			set {
				if (value != IP)
					SetProperty(ref _ip, value);
			}
		}
		public System.Windows.Forms.FlowDirection flowDirection {
			get { return f_direction; }
			set { SetProperty(ref f_direction, value); }
		}
		public DelegateCommand<string> ApplySettingsCommand { get; set; }
		public SettingsViewModel() {
			// prefill the languages and server IP options
			this.IP = storage.GetServerIP();

			// Languages must be filled before SelectedLanguage, since the lookup and
			// UpdateLanguage both index into it. Because lang starts at 0, this assignment
			// publishes LanguageChanged unless the current language sits at index 0 or is not
			// found.
			this.Languages = new ObservableCollection<Language>(storage.GetLanguages());
			this.SelectedLanguage = GetCurrentLanguage();
            this.flowDirection = CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
		}

		private int GetCurrentLanguage() {
			//find the language's index with matching code name
			Language language = storage.GetCurrentLanguage();
			// Returns the first index whose code matches the stored language, or -1.
			for (int i = 0; i < Languages.Count(); i++) {
				if (Languages[i].code == language.code)
					return i;
			}
			return -1;
		}
		protected override void InitializeCommands() {
			this.ApplySettingsCommand = new DelegateCommand<string>((ip) => {
				// The address goes to storage first, where the next login reads it, then the
				// property follows.
				storage.SetServerIP(ip);
				this.IP = ip;
			});
		}
		private bool IsValidIP(string ip) {
			foreach (char c in ip) {
				if ((c >= '0' && c <= '9') || c == '.') {
					continue;
				}
				return false;
			}
			return true;
		}
		protected override void SubscribeToEvents() { }
	}
}
