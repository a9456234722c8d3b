/*
 * Runs a WPF window that corrects text against a word list, trains a neural network and draws a
 * decorative brain and an error chart. The constructor builds a NeuralNetwork and a SpellObserver
 * tied to its first layer; rebuild and load replace both together and hand the old observer to the
 * new one, while reset starts both from defaults. Text typed or read from a file goes through the
 * observer, and each pair becomes a quoted CSV row in batchResults for export. Training appends
 * one error value per epoch to errorHistory, which the chart redraws from. Log appends timestamped
 * lines to the console box and keeps only its last 2000 characters.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.IO;

namespace NeuralClone
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Replaced as a whole by initialization, rebuild and load. Every handler reads whichever
        /// instance is current, so the observer must be rebuilt whenever this changes.
        /// </summary>
        private NeuralNetwork network;
        /// <summary>
        /// Built over network.Layers[0]. It must be recreated after the network is replaced, or it
        /// keeps working on the old input layer.
        /// </summary>
        private SpellObserver observer;
        /// <summary>
        /// Keyed by the same index as neuronVisuals (0 to 28 with four lobes). DrawLobes fills it
        /// and DrawBrain clears it.
        /// </summary>
        private Dictionary<int, double> neuronActivations = new Dictionary<int, double>();
        /// <summary>
        /// Order matters: each lobe ellipse is followed by its six sub-neurons, and the center
        /// ellipse comes last. AnimateActivation and OnProcessClick pick visuals by position in
        /// this list.
        /// </summary>
        private List<Ellipse> neuronVisuals = new List<Ellipse>();
        /// <summary>
        /// Holds the four lines from DrawSynapses, whose colour AnimateActivation changes every
        /// frame.
        /// </summary>
        private List<Line> synapseVisuals = new List<Line>();
        private Random random;
        /// <summary>
        /// Phase counter for the sine and cosine animations. It only grows and is never reset.
        /// </summary>
        private int frameCount = 0;
        /// <summary>
        /// One error value per training epoch, so each training click adds 20. Rebuild and reset
        /// clear it; load does not.
        /// </summary>
        private List<float> errorHistory = new List<float>();
        /// <summary>
        /// Each entry is an already quoted "input,corrected" CSV row. OnProcessClick appends rows,
        /// and OnBatchClick clears the list before filling it.
        /// </summary>
        private List<string> batchResults = new List<string>();

        public MainWindow()
        {
            // Must run first, because InitializeNetwork writes to NetworkStatus, the progress bars
            // and ConsoleLog.
            InitializeComponent();
            // Created before DrawBrain, because DrawLobes draws the starting sub-neuron
            // activations from it.
            random = new Random();
            InitializeNetwork();
            DrawBrain();
            DrawAnalyticsGrid();
        }

        private void InitializeNetwork()
        {
            // A failure here is only logged. The window still opens, but no network has been
            // assigned.
            try
            {
                // Topologie par défaut
                network = new NeuralNetwork(new[] { 20, 64, 32, 20 }, 0.1f);
                // The observer works on the input layer of the network just built. It is not given
                // a previous observer, so words added earlier are dropped here.
                observer = new SpellObserver(network.Layers[0]);
                // This seed list comes back on every reset, replacing any words added since.
                observer.AddWords(new[] { "hello", "world", "network", "neural", "brain", "learning", 
                                         "intelligence", "artificial", "machine", "deep", "data",
                                         "bonjour", "monde", "réseau", "cerveau", "apprentissage",
                                         "tornerix", "ixsavik", "computer", "science", "code",
                                         "algorithm", "training", "epoch", "backpropagation", 
                                         "weights", "bias" });

                UpdateNetworkStatus();
                Log("✅ Réseau neuronal initialisé avec succès");
                // Joins each layer's neuron count with arrows; the default gives "20 → 64 → 32 →
                // 20".
                Log($"📊 Topologie: {string.Join(" → ", network.Layers.Select(l => l.Count))}");
            }
            catch (Exception ex)
            {
                Log("❌ Erreur initialisation: " + ex.Message);
            }
        }

        #region Visualisation du Cerveau
        private void DrawBrain()
        {
            // All four collections are cleared together so the indices in neuronVisuals and
            // neuronActivations start again at zero. Later children paint over earlier ones, so
            // the head is drawn first and the synapses last.
            BrainCanvas.Children.Clear();
            neuronVisuals.Clear();
            synapseVisuals.Clear();
            neuronActivations.Clear();

            // Tête
            DrawHead();
            
            // Cortex
            DrawCortex();
            
            // Lobes distincts
            DrawLobes();
            
            // Synapses
            DrawSynapses();

            // With four lobes, each with six sub-neurons, plus the center, this reports 29.
            Log($"🧠 Cerveau dessiné: {neuronVisuals.Count} neurones visibles");
        }

        private void DrawHead()
        {
            // Spans x 100–380 and y 80–400 on the canvas. In Color.FromArgb the first byte is
            // alpha, so 100 gives a translucent fill.
            var head = new Ellipse
            {
                Width = 280,
                Height = 320,
                Fill = new SolidColorBrush(Color.FromArgb(100, 200, 150, 100)),
                Stroke = new SolidColorBrush(Color.FromArgb(200, 180, 120, 80)),
                StrokeThickness = 2
            };
            Canvas.SetLeft(head, 100);
            Canvas.SetTop(head, 80);
            BrainCanvas.Children.Add(head);

            // Cou
            var neck = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M 180 360 Q 280 380 340 340"),
                Stroke = new SolidColorBrush(Color.FromArgb(150, 180, 120, 80)),
                StrokeThickness = 2,
                Fill = Brushes.Transparent
            };
            BrainCanvas.Children.Add(neck);

            // Yeux
            var eyeL = new Ellipse
            {
                Width = 20,
                Height = 25,
                Fill = new SolidColorBrush(Color.FromArgb(200, 100, 100, 100)),
                Stroke = new SolidColorBrush(Color.FromArgb(255, 150, 150, 150)),
                StrokeThickness = 1
            };
            // Places the eye near the right edge of the head ellipse, which ends at x 380.
            Canvas.SetLeft(eyeL, 340);
            Canvas.SetTop(eyeL, 160);
            BrainCanvas.Children.Add(eyeL);

            var pupil = new Ellipse
            {
                Width = 8,
                Height = 12,
                Fill = Brushes.White
            };
            // The left of 347 equals the From value in AnimatePupil, so the animation starts
            // without a jump.
            Canvas.SetLeft(pupil, 347);
            Canvas.SetTop(pupil, 167);
            BrainCanvas.Children.Add(pupil);

            // Starts a storyboard that runs forever and is never stopped. Every DrawBrain call
            // builds a new pupil with its own animation.
            AnimatePupil(pupil);
        }

        private void DrawCortex()
        {
            // Spans x 140–360 and y 110–370, which keeps it inside the head drawn just before it.
            var cortex = new Ellipse
            {
                Width = 220,
                Height = 260,
                Fill = new SolidColorBrush(Color.FromArgb(80, 100, 200, 255)),
                Stroke = new SolidColorBrush(Color.FromArgb(200, 80, 180, 255)),
                StrokeThickness = 3
            };
            Canvas.SetLeft(cortex, 140);
            Canvas.SetTop(cortex, 110);
            BrainCanvas.Children.Add(cortex);
        }

        private void DrawLobes()
        {
            // Lobe Frontal
            var frontal = new
            {
                Name = "Frontal",
                X = 240.0,
                Y = 120.0,
                Size = 60.0,
                Color = Color.FromArgb(200, 100, 255, 150)
            };

            // Lobe Temporal
            var temporal = new
            {
                Name = "Temporal",
                X = 320.0,
                Y = 200.0,
                Size = 50.0,
                Color = Color.FromArgb(200, 255, 100, 150)
            };

            // Lobe Parietal
            var parietal = new
            {
                Name = "Parietal",
                X = 220.0,
                Y = 280.0,
                Size = 50.0,
                Color = Color.FromArgb(200, 150, 100, 255)
            };

            // Lobe Occipital
            var occipital = new
            {
                Name = "Occipital",
                X = 150.0,
                Y = 250.0,
                Size = 50.0,
                Color = Color.FromArgb(200, 255, 200, 100)
            };

            // All four objects have the same property names and types in the same order, so C#
            // gives them one anonymous type, which is what lets them share an array.
            var lobes = new[] { frontal, temporal, parietal, occipital };
            // A single running key for the whole loop. It numbers lobe ellipses, sub-neurons and
            // the center in the same order they are added to neuronVisuals.
            int neuronIndex = 0;

            foreach (var lobe in lobes)
            {
                // Lobe principal
                var lobeEllipse = new Ellipse
                {
                    Width = lobe.Size,
                    Height = lobe.Size,
                    Fill = new SolidColorBrush(lobe.Color),
                    Stroke = new SolidColorBrush(Color.FromArgb(255, 
                        (byte)Math.Min(lobe.Color.R + 50, 255),
                        (byte)Math.Min(lobe.Color.G + 50, 255),
                        (byte)Math.Min(lobe.Color.B + 50, 255))),
                    StrokeThickness = 2,
                    Opacity = 0.6
                };
                // X and Y are the lobe's top-left corner, not its center.
                Canvas.SetLeft(lobeEllipse, lobe.X);
                Canvas.SetTop(lobeEllipse, lobe.Y);
                BrainCanvas.Children.Add(lobeEllipse);
                neuronVisuals.Add(lobeEllipse);
                neuronActivations[neuronIndex] = 0.5;

                // Label
                var label = new TextBlock
                {
                    Text = lobe.Name,
                    FontSize = 9,
                    Foreground = new SolidColorBrush(Colors.White),
                    FontWeight = FontWeights.Bold
                };
                Canvas.SetLeft(label, lobe.X - 10);
                // Adds half the size and subtracts 8 to bring the label near the vertical middle
                // of the lobe. For frontal that gives 120+30-8 = 142.
                Canvas.SetTop(label, lobe.Y + lobe.Size / 2 - 8);
                BrainCanvas.Children.Add(label);

                // Sous-neurones
                int subNeurons = 6;
                for (int i = 0; i < subNeurons; i++)
                {
                    // Six sub-neurons are spaced 60 degrees apart on a circle.
                    double angle = 2 * Math.PI * i / subNeurons;
                    // The circle is centered on the lobe with radius Size/3. For frontal the
                    // center is (270,150) and the radius is 20, so i=0 lands at (290,150).
                    double subX = lobe.X + lobe.Size / 2 + Math.Cos(angle) * (lobe.Size / 3);
                    double subY = lobe.Y + lobe.Size / 2 + Math.Sin(angle) * (lobe.Size / 3);

                    var subNeuron = new Ellipse
                    {
                        Width = 8,
                        Height = 8,
                        Fill = new SolidColorBrush(Color.FromArgb(200, 255, 255, 100)),
                        Stroke = new SolidColorBrush(Colors.White),
                        StrokeThickness = 1
                    };
                    // Subtracting half of the 8-pixel size centers the dot on the computed point.
                    Canvas.SetLeft(subNeuron, subX - 4);
                    Canvas.SetTop(subNeuron, subY - 4);
                    BrainCanvas.Children.Add(subNeuron);
                    neuronVisuals.Add(subNeuron);
                    // The pre-increment gives the sub-neurons keys 1–6 after the lobe's key 0.
                    // Their starting activation is random in [0,1).
                    neuronActivations[++neuronIndex] = random.NextDouble();
                }
                // Moves past the last sub-neuron key, so the next lobe ellipse gets its own key:
                // 7, 14 and 21, then 28 for the center.
                neuronIndex++;
            }

            // Centre - Noyau central
            var center = new Ellipse
            {
                Width = 80,
                Height = 80,
                Fill = new SolidColorBrush(Color.FromArgb(150, 255, 180, 0)),
                Stroke = new SolidColorBrush(Color.FromArgb(255, 255, 220, 0)),
                StrokeThickness = 3
            };
            // The 80-pixel circle at (205,190) is centered on (245,230).
            Canvas.SetLeft(center, 205);
            Canvas.SetTop(center, 190);
            BrainCanvas.Children.Add(center);
            neuronVisuals.Add(center);
            // Takes key 28, left by the increment after the last lobe, which matches its position
            // at the end of neuronVisuals.
            neuronActivations[neuronIndex] = 0.7;

            var centerLabel = new TextBlock
            {
                Text = "MÉMOIRE",
                FontSize = 10,
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold
            };
            Canvas.SetLeft(centerLabel, 215);
            Canvas.SetTop(centerLabel, 220);
            BrainCanvas.Children.Add(centerLabel);
        }

        private void DrawSynapses()
        {
            // Connexions entre les lobes
            var connections = new[]
            {
                new { X1 = 270.0, Y1 = 150.0, X2 = 320.0, Y2 = 200.0 },
                new { X1 = 270.0, Y1 = 150.0, X2 = 220.0, Y2 = 280.0 },
                new { X1 = 320.0, Y1 = 200.0, X2 = 220.0, Y2 = 280.0 },
                new { X1 = 220.0, Y1 = 280.0, X2 = 150.0, Y2 = 250.0 }
            };

            // The endpoints are fixed numbers, not read from the lobes. (270,150) is the frontal
            // lobe's center, and the other points equal the X,Y top-left corners of the temporal,
            // parietal and occipital lobes. Moving a lobe means editing these values too.
            foreach (var conn in connections)
            {
                var synapse = new Line
                {
                    X1 = conn.X1,
                    Y1 = conn.Y1,
                    X2 = conn.X2,
                    Y2 = conn.Y2,
                    Stroke = new SolidColorBrush(Color.FromArgb(150, 100, 200, 255)),
                    StrokeThickness = 2,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round
                };
                // Added after the lobes, so the lines paint over them.
                BrainCanvas.Children.Add(synapse);
                synapseVisuals.Add(synapse);
            }
        }
        #endregion

        #region Visualisation Analytics
        private void DrawAnalyticsGrid()
        {
            // Removes everything, axes included, and then redraws them. UpdateAnalyticsChart, by
            // contrast, removes only the curve, the dots and the stats text.
            AnalyticsCanvas.Children.Clear();

            // Titre
            var title = new TextBlock
            {
                Text = "Évolution de l'Erreur MSE",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(121, 192, 255))
            };
            Canvas.SetLeft(title, 10);
            Canvas.SetTop(title, 10);
            AnalyticsCanvas.Children.Add(title);

            // Axes
            var axisY = new Line { X1 = 50, Y1 = 50, X2 = 50, Y2 = 350, Stroke = new SolidColorBrush(Color.FromRgb(139, 148, 158)), StrokeThickness = 2 };
            // The plot area runs from x 50 to 600 and from y 50 (top) to 350 (bottom).
            // UpdateAnalyticsChart uses the same bounds.
            AnalyticsCanvas.Children.Add(axisY);

            var axisX = new Line { X1 = 50, Y1 = 350, X2 = 600, Y2 = 350, Stroke = new SolidColorBrush(Color.FromRgb(139, 148, 158)), StrokeThickness = 2 };
            AnalyticsCanvas.Children.Add(axisX);

            // Labels axes
            var labelY = new TextBlock { Text = "Erreur", FontSize = 10, Foreground = new SolidColorBrush(Color.FromRgb(139, 148, 158)) };
            // With no transform origin set, it rotates around its top-left corner, so the text
            // runs upward from (15,200).
            labelY.RenderTransform = new RotateTransform(-90);
            Canvas.SetLeft(labelY, 15);
            Canvas.SetTop(labelY, 200);
            AnalyticsCanvas.Children.Add(labelY);

            var labelX = new TextBlock { Text = "Époques", FontSize = 10, Foreground = new SolidColorBrush(Color.FromRgb(139, 148, 158)) };
            Canvas.SetLeft(labelX, 300);
            Canvas.SetTop(labelX, 360);
            AnalyticsCanvas.Children.Add(labelX);

            // Draws the current history straight away, so the chart is not empty when there is
            // already data.
            UpdateAnalyticsChart();
        }

        private void UpdateAnalyticsChart()
        {
            // Effacer l'ancien graphique (garder les axes)
            var toRemove = AnalyticsCanvas.Children.OfType<UIElement>()
                .Where(c => c is Polyline || c is Ellipse || (c is TextBlock t && "stats".Equals(t.Tag)))
                .ToList();
            // Only polylines, ellipses and TextBlocks tagged "stats" are removed. The title and
            // axis labels are untagged TextBlocks and the axes are Lines, so they stay. ToList
            // above takes a snapshot so that removing items does not change the collection while
            // it is enumerated.
            foreach (var item in toRemove)
                AnalyticsCanvas.Children.Remove(item);

            // With no history, only the axes and labels remain.
            if (errorHistory.Count == 0) return;

            // Courbe d'erreur
            var points = new PointCollection();
            // The scale uses the largest error in the whole history, not just the visible window.
            // When early epochs had larger errors, recent points sit lower on the chart.
            float maxError = errorHistory.Max();
            // At most the last 50 epochs are shown.
            int visiblePoints = Math.Min(errorHistory.Count, 50);

            for (int i = 0; i < visiblePoints; i++)
            {
                // Maps the window onto the end of the list. With 70 entries, i from 0 to 49 reads
                // indices 20 to 69.
                int actualIndex = errorHistory.Count - visiblePoints + i;
                // The step is 550/visiblePoints. With 20 points it is 27.5, so the last point sits
                // at x 572.5 and never reaches 600.
                double x = 50 + (i * 550.0 / visiblePoints);
                // The error is scaled to 0–300 pixels above the axis. The 0.001 avoids dividing by
                // zero when every error is 0. With max 0.5, a value of 0.25 plots at 350 -
                // 0.25/0.501*300 ≈ 200.3.
                double y = 350f - ((errorHistory[actualIndex] / (maxError + 0.001f)) * 300f);
                points.Add(new Point(x, y));
            }

            var curve = new Polyline
            {
                Points = points,
                Stroke = new SolidColorBrush(Color.FromRgb(86, 211, 100)),
                StrokeThickness = 2,
                StrokeLineJoin = PenLineJoin.Round
            };
            AnalyticsCanvas.Children.Add(curve);

            // Points de données
            foreach (var point in points)
            {
                var dataPoint = new Ellipse
                {
                    Width = 4,
                    Height = 4,
                    Fill = new SolidColorBrush(Color.FromRgb(86, 211, 100))
                };
                // Subtracting half of the 4-pixel size centers each dot on its point.
                Canvas.SetLeft(dataPoint, point.X - 2);
                Canvas.SetTop(dataPoint, point.Y - 2);
                AnalyticsCanvas.Children.Add(dataPoint);
            }

            // Afficher statistiques
            var statsText = new TextBlock
            {
                Text = $"Dernière erreur: {errorHistory.Last():F6}",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(139, 148, 158)),
                Tag = "stats"
            };
            // The "stats" tag is what lets the next call find and remove this text before drawing
            // a new one.
            Canvas.SetLeft(statsText, 400);
            Canvas.SetTop(statsText, 10);
            AnalyticsCanvas.Children.Add(statsText);
        }

        private void OnRefreshAnalytics(object sender, RoutedEventArgs e)
        {
            UpdateAnalyticsChart();
            Log("🔄 Analytics mis à jour");
        }
        #endregion
        #region Animations
        private void AnimatePupil(Ellipse pupil)
        {
            var storyboard = new System.Windows.Media.Animation.Storyboard();
            // The storyboard repeats until the element is discarded.
            storyboard.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;

            // Moves 5 pixels right over 2 seconds and back again, so one cycle takes 4 seconds.
            var move = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 347,
                To = 352,
                Duration = TimeSpan.FromSeconds(2),
                AutoReverse = true
            };
            
            // The storyboard targets the element object directly, so the pupil needs no name.
            System.Windows.Media.Animation.Storyboard.SetTarget(move, pupil);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(move, new PropertyPath(Canvas.LeftProperty));
            storyboard.Children.Add(move);
            storyboard.Begin();
        }

        private void PulseNeuron(Ellipse neuron)
        {
            // Fades to 0.3 and back in 1 second. FillBehavior.Stop then drops the animated value,
            // so Opacity goes back to its local value, such as the one AnimateActivation set.
            var animation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 1.0,
                To = 0.3,
                Duration = TimeSpan.FromMilliseconds(500),
                AutoReverse = true,
                FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
            };
            // Starting a new animation on the same property replaces any pulse already running on
            // that element.
            neuron.BeginAnimation(UIElement.OpacityProperty, animation);
        }
        #endregion

        #region Mise à jour
        private void UpdateNetworkStatus()
        {
            var status = new System.Text.StringBuilder();
            status.AppendLine($"Couches: {network.Layers.Count}");
            // With the default topology this is 20+64+32+20 = 136.
            status.AppendLine($"Neurones: {network.Layers.Sum(l => l.Count)}");
            status.AppendLine($"Erreur: {network.LastError:F6}");
            status.AppendLine($"Taux: {network.LearningRate:F4}");

            // Each count tests one flag per neuron across all layers. A neuron can be counted in
            // more than one group.
            int activeCount = network.Layers.Sum(l => l.Count(n => n.Flags.HasFlag(NeuronFlags.Active)));
            int saturatedCount = network.Layers.Sum(l => l.Count(n => n.Flags.HasFlag(NeuronFlags.Saturated)));
            // Only used for LearningBar below; it is not shown in the status text.
            int learningCount = network.Layers.Sum(l => l.Count(n => n.Flags.HasFlag(NeuronFlags.Learning)));
            
            status.AppendLine($"Actifs: {activeCount}");
            status.AppendLine($"Saturés: {saturatedCount}");

            NetworkStatus.Text = status.ToString();

            // Mise à jour des barres de progression
            int totalNeurons = network.Layers.Sum(l => l.Count);
            // Percentages of all neurons, capped at 100. For example, 34 active out of 136 gives
            // 25.
            ActivityBar.Value = Math.Min(100, (activeCount / (double)totalNeurons) * 100);
            SaturationBar.Value = Math.Min(100, (saturatedCount / (double)totalNeurons) * 100);
            LearningBar.Value = Math.Min(100, (learningCount / (double)totalNeurons) * 100);
        }

        private void AnimateActivation()
        {
            frameCount++;
            
            // Animer les neurones
            for (int i = 0; i < Math.Min(neuronVisuals.Count, 10); i++)
            {
                // The first ten visuals are the frontal lobe, its six sub-neurons, the temporal
                // lobe and two of its sub-neurons. Each gets a phase offset of i, so activation
                // cycles through 0–1 and opacity through 0.4–1.0.
                double activation = Math.Sin(frameCount * 0.1 + i) * 0.5 + 0.5;
                neuronVisuals[i].Opacity = 0.4 + (activation * 0.6);
                
                // Above 0.8 a pulse starts, and its animated opacity covers the value set just
                // above until it ends.
                if (activation > 0.8)
                {
                    PulseNeuron(neuronVisuals[i]);
                }
            }

            // Animer les synapses
            foreach (var synapse in synapseVisuals)
            {
                // A new brush is made on every call. Alpha swings over 0–200 and blue over
                // 150–250. At frameCount 10, alpha is (byte)147.9 = 147 and blue is (byte)234.8 =
                // 234.
                synapse.Stroke = new SolidColorBrush(
                    Color.FromArgb(
                        (byte)(100 + Math.Sin(frameCount * 0.05) * 100),
                        100, 200, (byte)(200 + Math.Cos(frameCount * 0.08) * 50)));
            }
        }
        #endregion

        #region Events
        private void OnProcessClick(object sender, RoutedEventArgs e)
        {
            // Trimmed before both the empty check and correction, so input made only of spaces
            // counts as empty.
            string input = InputTextBox.Text.Trim();
            if (string.IsNullOrEmpty(input))
            {
                Log("⚠️ Texte vide");
                return;
            }

            Log($"📝 Entrée: \"{input}\"");

            // Correction par le dictionnaire
            string corrected = observer.Correct(input);
            // Only the corrected text is shown. The original and corrected pair is also appended
            // to batchResults for export.
            OutputTextBlock.Text = corrected;
            Log($"✨ Corrigé: \"{corrected}\"");

            // Sauvegarder pour export
            batchResults.Add($"{CsvField(input)},{CsvField(corrected)}");

            // Animations
            for (int i = 0; i < 3; i++)
            {
                // All three passes run in one handler call, so frameCount moves on by 3 and only
                // the final opacities reach the screen. Each PulseNeuron call replaces the
                // previous pulse, so the first five visuals (the frontal lobe and four
                // sub-neurons) end up with one pulse each.
                AnimateActivation();
                foreach (var neuron in neuronVisuals.Take(5))
                {
                    PulseNeuron(neuron);
                }
            }
            // Refreshes the counts in case the correction changed any neuron flags.
            UpdateNetworkStatus();
        }

        private void OnTrainClick(object sender, RoutedEventArgs e)
        {
            Log("📚 Entraînement du réseau...");
            
            // Données XOR d'exemple
            var data = new[]
            {
                new { Inputs = new float[] { 0, 0 }, Expected = new float[] { 0 } },
                new { Inputs = new float[] { 0, 1 }, Expected = new float[] { 1 } },
                new { Inputs = new float[] { 1, 0 }, Expected = new float[] { 1 } },
                new { Inputs = new float[] { 1, 1 }, Expected = new float[] { 0 } }
            };

            // The input width is taken from the weight count of the first neuron in layer 0, and
            // the output width from the size of the last layer.
            int inputSize = network.Layers[0][0].Weights.Length, outputSize = network.Layers.Last().Count;
            // Runs 20 separate single-epoch Train calls, so one error value is recorded per epoch.
            // The two-value XOR inputs and one-value outputs are padded with zeros by Concat/Take
            // to the network's widths, or cut if a width is smaller.
            for (int epoch = 0; epoch < 20; epoch++)
            {
                // Créer TrainingData à partir des données
                var trainingSet = data.Select(d => new TrainingData
                {
                    Inputs = d.Inputs.Concat(new float[inputSize]).Take(inputSize).ToArray(), // Padding à la taille d'entrée
                    ExpectedOutputs = d.Expected.Concat(new float[outputSize]).Take(outputSize).ToArray() // Padding à la taille de sortie
                }).ToArray();

                // LastError is read right after each call, so errorHistory gets 20 new values per
                // click.
                network.Train(trainingSet, 1); // 1 époque à la fois
                errorHistory.Add(network.LastError);

                Log($"Époque {epoch + 1}/20 - Erreur: {network.LastError:F6}");
                
                // Animer
                AnimateActivation();
            }
            
            // The chart is redrawn once, after all 20 epochs.
            UpdateAnalyticsChart();
            Log("✅ Entraînement terminé!");
            UpdateNetworkStatus();
        }

        private void OnBatchClick(object sender, RoutedEventArgs e)
        {
            var openDialog = new OpenFileDialog
            {
                Title = "Sélectionner un fichier texte",
                Filter = "Fichiers texte (*.txt)|*.txt|Tous les fichiers (*.*)|*.*"
            };

            // ShowDialog returns a nullable bool; only true, meaning the user confirmed,
            // continues.
            if (openDialog.ShowDialog() == true)
            {
                try
                {
                    // Reads the whole file into memory. Read or correction errors end up in the
                    // catch below, so results added up to that point stay in batchResults.
                    var lines = File.ReadAllLines(openDialog.FileName);
                    Log($"📦 Batch processing: {lines.Length} lignes");
                    
                    // Drops any rows from OnProcessClick, so a later export holds only this file's
                    // results.
                    batchResults.Clear();
                    foreach (var line in lines)
                    {
                        // Blank lines are skipped, so the two counts below can differ. A file of
                        // 10 lines with 2 blank shows "10 lignes traitées" but logs 8 results.
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            string corrected = observer.Correct(line.Trim());
                            batchResults.Add($"{CsvField(line.Trim())},{CsvField(corrected)}");
                        }
                    }
                    
                    // Reports the number of lines read, blank ones included.
                    OutputTextBlock.Text = $"✅ {lines.Length} lignes traitées";
                    Log($"✅ Batch terminé: {batchResults.Count} résultats");
                }
                catch (Exception ex)
                {
                    Log("❌ Erreur batch: " + ex.Message);
                }
            }
        }

        private void OnExportClick(object sender, RoutedEventArgs e)
        {
            // Export needs rows from OnProcessClick or OnBatchClick first.
            if (batchResults.Count == 0)
            {
                Log("⚠️ Aucun résultat à exporter");
                MessageBox.Show("Aucun résultat à exporter. Traitez d'abord du texte.", "Export", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The timestamp in the default name keeps successive exports from proposing the same
            // file.
            var saveDialog = new SaveFileDialog
            {
                Title = "Exporter les résultats",
                Filter = "Fichiers CSV (*.csv)|*.csv",
                FileName = $"neural_results_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
            };

            if (saveDialog.ShowDialog() == true)
            {
                try
                {
                    // The header is written unquoted; the rows were already quoted by CsvField
                    // when they were added.
                    var csv = new List<string> { "Original,Corrigé" };
                    csv.AddRange(batchResults);
                    // Writes the header plus one line per row, replacing any existing file.
                    File.WriteAllLines(saveDialog.FileName, csv);
                    Log($"💾 Export réussi: {saveDialog.FileName}");
                    MessageBox.Show($"Résultats exportés:\n{saveDialog.FileName}", "Export réussi", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    Log("❌ Erreur export: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Wraps the value in double quotes and doubles any quote inside it, so commas and quotes
        /// stay inside one CSV field. For example, say "hi" becomes "say ""hi""".
        /// </summary>
        private static string CsvField(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

        private void OnRebuildNetwork(object sender, RoutedEventArgs e)
        {
            // Any parse or construction error goes to the catch below, which only logs it.
            try
            {
                // Parser topologie
                var layers = TopologyTextBox.Text.Split(',').Select(s => int.Parse(s.Trim())).ToArray();
                
                // Checked before anything is replaced, so a rejected topology leaves the current
                // network and observer as they were.
                if (layers.Length < 2)
                {
                    Log("❌ Topologie invalide (min 2 couches)");
                    return;
                }

                // Créer nouveau réseau
                network = new NeuralNetwork(layers, (float)LearningRateSlider.Value);
                // The text of the selected combo item is used as the activation name and applied
                // to every neuron in every layer.
                string activation = ((ComboBoxItem)ActivationComboBox.SelectedItem).Content.ToString();
                network.Layers.ForEach(layer => layer.ForEach(n => n.SetActivationType(activation)));
                // Rebuilt over the new input layer, with the previous observer passed in.
                observer = new SpellObserver(network.Layers[0], observer);
                
                UpdateNetworkStatus();
                DrawBrain();
                // The old history belongs to the replaced network, so it is cleared before the
                // chart redraw. The redraw then shows only the axes.
                errorHistory.Clear();
                UpdateAnalyticsChart();
                
                Log($"🔄 Réseau reconstruit: {string.Join(" → ", layers)}");
                MessageBox.Show("Réseau reconstruit avec succès!", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Log("❌ Erreur reconstruction: " + ex.Message);
            }
        }

        private void OnLearningRateChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Ignores changes while network is still null, which is the case until
            // InitializeNetwork has assigned it. In that case the label is not updated either.
            if (network != null)
            {
                network.LearningRate = (float)e.NewValue;
                LearningRateLabel.Text = $"Taux: {e.NewValue:F3}";
                Log($"📈 Taux d'apprentissage: {e.NewValue:F3}");
            }
        }

        private void OnSaveModel(object sender, RoutedEventArgs e)
        {
            var saveDialog = new SaveFileDialog
            {
                Title = "Sauvegarder le modèle",
                Filter = "Fichiers JSON (*.json)|*.json",
                FileName = $"neural_model_{DateTime.Now:yyyyMMdd_HHmmss}.json"
            };

            if (saveDialog.ShowDialog() == true)
            {
                try
                {
                    // Writes the whole current network to the chosen path. Failures are only
                    // logged.
                    network.Save(saveDialog.FileName);
                    Log($"💾 Modèle sauvegardé: {saveDialog.FileName}");
                    MessageBox.Show($"Modèle sauvegardé:\n{saveDialog.FileName}", "Sauvegarde réussie", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    Log("❌ Erreur sauvegarde: " + ex.Message);
                }
            }
        }

        private void OnLoadModel(object sender, RoutedEventArgs e)
        {
            var openDialog = new OpenFileDialog
            {
                Title = "Charger un modèle",
                Filter = "Fichiers JSON (*.json)|*.json"
            };

            if (openDialog.ShowDialog() == true)
            {
                try
                {
                    // A null result skips the block without any message, and the current network
                    // stays.
                    var loadedModel = NeuralNetwork.Load(openDialog.FileName);
                    if (loadedModel != null)
                    {
                        network = loadedModel;
                        // The loaded network's input layer gets a new observer, with the previous
                        // one passed in. errorHistory is not cleared here.
                        observer = new SpellObserver(network.Layers[0], observer);
                        UpdateNetworkStatus();
                        DrawBrain();
                        Log($"📂 Modèle chargé: {openDialog.FileName}");
                        MessageBox.Show("Modèle chargé avec succès!", "Chargement réussi", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                catch (Exception ex)
                {
                    Log("❌ Erreur chargement: " + ex.Message);
                }
            }
        }

        private void OnAddSingleWord(object sender, RoutedEventArgs e)
        {
            string word = SingleWordTextBox.Text.Trim();
            if (!string.IsNullOrEmpty(word))
            {
                // The word is trimmed before it is added; input that is empty after trimming goes
                // to the warning instead.
                observer.AddWord(word);
                Log($"[Dict] Added: {word}");
                SingleWordTextBox.Clear();
                MessageBox.Show($"Word '{word}' added to dictionary", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("Please enter a word", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnAddDictionary(object sender, RoutedEventArgs e)
        {
            // Splitting on both CR and LF with RemoveEmptyEntries means "\r\n" leaves no empty
            // entries. Lines are not trimmed, so spaces and lines made only of spaces are passed
            // on as they are.
            var lines = DictionaryTextBox.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // With no lines, nothing happens and no message is shown.
            if (lines.Length > 0)
            {
                observer.AddWords(lines);
                Log($"📚 {lines.Length} mots ajoutés au dictionnaire");
                DictionaryTextBox.Clear();
                MessageBox.Show($"{lines.Length} mots ajoutés au dictionnaire", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void OnImportDictionary(object sender, RoutedEventArgs e)
        {
            var openDialog = new OpenFileDialog
            {
                Title = "Importer un dictionnaire",
                Filter = "Fichiers texte (*.txt)|*.txt"
            };

            if (openDialog.ShowDialog() == true)
            {
                try
                {
                    // Reads the lexicon from the chosen file into the current observer. Failures
                    // are only logged.
                    observer.LoadLexicon(openDialog.FileName);
                    Log($"📥 Dictionnaire importé: {openDialog.FileName}");
                    MessageBox.Show("Dictionnaire importé avec succès!", "Import réussi", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    Log("❌ Erreur import: " + ex.Message);
                }
            }
        }

        private void OnExportDictionary(object sender, RoutedEventArgs e)
        {
            var saveDialog = new SaveFileDialog
            {
                Title = "Exporter le dictionnaire",
                Filter = "Fichiers texte (*.txt)|*.txt",
                FileName = $"dictionary_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
            };

            if (saveDialog.ShowDialog() == true)
            {
                try
                {
                    // Writes the current observer's lexicon to the chosen file. Failures are only
                    // logged.
                    observer.SaveLexicon(saveDialog.FileName);
                    Log($"📤 Dictionnaire exporté: {saveDialog.FileName}");
                    MessageBox.Show($"Dictionnaire exporté:\n{saveDialog.FileName}", "Export réussi", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    Log("❌ Erreur export: " + ex.Message);
                }
            }
        }

        private void OnResetNetwork(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show("⚠️ Voulez-vous vraiment réinitialiser le réseau?\n\nToutes les données d'entraînement seront perdues.", 
                "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            
            if (result == MessageBoxResult.Yes)
            {
                // Brings back the default topology and a new observer with only the seed words.
                // Words added since startup are discarded.
                InitializeNetwork();
                // Both lists are cleared before the chart redraw, so the chart shows only axes and
                // export reports nothing to export.
                errorHistory.Clear();
                batchResults.Clear();
                UpdateAnalyticsChart();
                DrawBrain();
                Log("🔄 Réseau réinitialisé");
                MessageBox.Show("Réseau réinitialisé avec succès!", "Réinitialisation", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Log(string message)
        {
            // Only the time of day is recorded, with no date.
            string timestamp = DateTime.Now.ToString("HH:mm:ss");
            ConsoleLog.Text += $"[{timestamp}] {message}\n";
            
            // Limiter la taille du log
            if (ConsoleLog.Text.Length > 2000)
            {
                // Keeps the last 2000 characters. The cut can fall in the middle of a line: at
                // 2050 characters, the first 50 are dropped whatever they contain.
                ConsoleLog.Text = ConsoleLog.Text.Substring(
                    ConsoleLog.Text.Length - 2000);
            }
        }
        #endregion
    }
}
