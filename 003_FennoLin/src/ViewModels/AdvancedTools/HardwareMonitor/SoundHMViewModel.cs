/*
 * Loads sound cards, playback devices and recording devices once for binding: the three service
 * calls run in sequence on one worker thread, and each list stays null until its call returns.
 */
using Prism.Mvvm;
using Services.Interfaces.HardwareMonitor;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FennoLin.ViewModels.AdvancedTools.HardwareMonitor
{
	public class SoundHMViewModel : BindableBase
	{
		private IHardwareMonitorService _hardwareMonitorService;
		private List<string> _soundCards;
		private List<string> _playbackDevices;
		private List<string> _recordingDevices;
		public SoundHMViewModel(IHardwareMonitorService hardwareMonitorService)
		{
			_hardwareMonitorService = hardwareMonitorService;
			Init();
		}
		public List<string> SoundCards
		{
			get { return _soundCards; }
			set { SetProperty(ref _soundCards, value); }
		}
		public List<string> PlaybackDevices
		{
			get { return _playbackDevices; }
			set { SetProperty(ref _playbackDevices, value); }
		}
		public List<string> RecordingDevices
		{
			get { return _recordingDevices; }
			set { SetProperty(ref _recordingDevices, value); }
		}
		private async void Init()
		{
			// Each setter raises change notification as soon as its list arrives, so the view
			// fills section by section in this order.
			await Task.Run(() =>
			{
				SoundCards = _hardwareMonitorService.GetSoundCards();
				PlaybackDevices = _hardwareMonitorService.GetPlaybackDevices();
				RecordingDevices = _hardwareMonitorService.GetRecordingkDevices();
			});
		}
	}
}
