/*
 * Handles importing, saving, previewing and restoring Garage backups by sending requests through
 * Call and refreshing the Backup & Restore page. Import, save and restore run inside
 * BackupOperation. Preview fetches a plan, and restore sends that plan's token back. After a
 * restore, cached drive state is cleared and the bridge is replaced before settings and the page
 * reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

public partial class Garage : Window {
	async Task Import() {
		string path = OpenFile("EVO Garage backup ZIP|*.zip", false);
		if (path == null) return;
		await BackupOperation(async delegate {
			status.Text = "Checking and importing backup…";
			var backup = await Call("backups/import", D("path", path));
			selectedBackup = S(backup, "id", "");
			await Navigate("Backup & Restore");
			status.Text = "Backup imported. Preview it before restoring.";
		});
	}
	async Task ShowBackupPage() { await Navigate("Backup & Restore"); }

	private sealed partial class RestorePage {
		internal async Task BackupSelected() {
			// Only boxes whose IsChecked is exactly true count, so null and false are skipped. The
			// keys are copied to an array before the operation starts.
			string[] selected = checks.Where(x => x.Value.IsChecked == true).Select(x => x.Key).ToArray();
			await owner.BackupOperation(() => SaveSelected(selected));
		}

		internal sealed partial class BackupPreview {
			internal async Task PlanPreview() {
				// Clearing plan and disabling restore first stops a stale plan from being
				// restored. Incrementing page.request tags this call as the newest.
				plan = null; restore.IsEnabled = false; summary.Text = "Checking archive and comparing files…"; int request = ++page.request;
				var next = await page.owner.Call("backups/preview", D("id", S(row,"id",""), "categories", selectedGroups()));
				// Drops the response if the owner's generation has moved on or a newer preview has
				// started, so only the latest preview updates the view.
				if (page.mine != page.owner.generation || request != page.request) return;
				plan = next; var actions = Rows(plan, "items");
				// Counts rows for each of the four actions. For example, 2 Replace and 5 Unchanged
				// rows give "2 replace · 0 create · 0 remove · 5 unchanged". Rows with any other
				// action are not counted.
				previewArea.Children.Clear(); summary.Text = actions.Count(x => S(x,"action","")=="Replace")+" replace · "+actions.Count(x => S(x,"action","")=="Create")+" create · "+actions.Count(x => S(x,"action","")=="Remove")+" remove · "+actions.Count(x => S(x,"action","")=="Unchanged")+" unchanged";
				var table = page.owner.Table(previewArea, actions, "action", "relative"); table.Columns[0].Header = "Action"; table.Columns[0].Width = new DataGridLength(90); table.Columns[1].Header = "File"; table.SelectionChanged += delegate { var r = table.SelectedItem as Dictionary<string,object>; page.owner.status.Text = r == null ? "No file selected." : S(r,"action")+" · "+S(r,"relative")+"\n"+S(r,"source")+" → "+S(r,"target"); };
				// Restore is enabled only when at least one row is not Unchanged, so an empty list
				// leaves it off.
				restore.IsEnabled = actions.Any(x => S(x,"action","")!="Unchanged");
			}
			internal async Task Restore() {
				if (plan == null) return;
				string message = "Restore ‘"+S(row,"name","")+"’?\n\n"+summary.Text+"\n\nGarage will create a safety backup first, then reload the restored settings. Files outside these categories are kept.";
				if (MessageBox.Show(page.owner, message, "Restore backup", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
				await page.owner.BackupOperation(async delegate {
					page.owner.status.Text = "Creating safety backup and restoring…";
					var result = await page.owner.Call("backups/restore", D("id", S(row,"id",""), "categories", selectedGroups(), "token", S(plan,"token","")));
					// A changed count of zero means nothing was written, so the page and bridge
					// are left as they are.
					if (N(result,"changed",0)==0) {
						summary.Text = "Selected files already match this backup.";
						restore.IsEnabled=false;
						return;
					}
					// Selects the safety backup and clears cached drive data and drafts so they
					// are not reused after the files change.
					page.owner.selectedBackup=S(result,"safety_id",""); page.owner.driveData=null; page.owner.pick.Clear(); page.owner.driveAssistDraft.Clear(); page.owner.driveGearingDraft.Clear();
					// A new Bridge is created and greeted with hello before settings are
					// reapplied. If any step fails, the thrown message says the files were already
					// restored.
					try { page.owner.bridge.Dispose(); page.owner.bridge=new Bridge(); await page.owner.Call("hello",null); page.owner.ApplyColourScheme(page.owner.SavedColourScheme()); await page.owner.Navigate("Backup & Restore"); page.owner.status.Text="Restored "+S(result,"changed","")+" files. The selected safety backup can undo this restore."; }
					catch(Exception error) { throw new InvalidOperationException("Files were restored. Reopen Garage to reload its settings. "+error.Message); }
				});
			}
		}
	}
}
