// Тесты делят общее состояние (SettingsStore.Current, поток проверки орфографии): идут по очереди.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
