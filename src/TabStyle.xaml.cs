/*
 * Runs the updater when the update button created on load is clicked.
 */
using System;
using System.Windows;

namespace EvdeVo
{
	public partial class MainWindow : Window
	{
		private void OnUpdateClick(Object sender, RoutedEventArgs e)
		{
			UpdateApplication();
		}
	}
}
